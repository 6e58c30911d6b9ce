using System.Text.Json;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Pure, unit-testable editing engine behind the layout designer. Edits mutate the
/// layout definition in place.
/// </summary>
public static class PrintLayoutEditing
{
    /// <summary>Hard cap on elements per definition.</summary>
    public const int MaxElements = 600;

    /// <summary>Smallest element footprint the editor allows, in mm.</summary>
    public const decimal MinSizeMm = 1m;

    // ---------------------------------------------------------------- geometry

    /// <summary>Content width in mm for a layout kind (page or label).</summary>
    public static decimal ContentWidth(PrintLayoutDefinition layout, string kind) =>
        kind == "BarcodeLabel"
            ? layout.Page.LabelWidthMm
            : Math.Max(10m, layout.Page.WidthMm - layout.Page.MarginLeftMm - layout.Page.MarginRightMm);

    /// <summary>Outer height of one band part (header sits above; labels are fixed).</summary>
    public static decimal PartHeight(PrintLayoutDefinition layout, LayoutBand band, LayoutBandPart part)
    {
        // Label bands ignore their own heights, because the label canvas sets both parts.
        if (band.Kind == "label")
            return layout.Page.LabelHeightMm;
        return part == LayoutBandPart.Header ? band.HeaderHeightMm : band.HeightMm;
    }

    /// <summary>The element list for one part.</summary>
    public static List<LayoutElement> ElementsOf(LayoutBand band, LayoutBandPart part) =>
        part == LayoutBandPart.Header ? band.HeaderElements : band.Elements;

    /// <summary>Total element count (header + body) across all bands.</summary>
    public static int Count(PrintLayoutDefinition layout) =>
        layout.Bands.Sum(b => b.Elements.Count + b.HeaderElements.Count);

    /// <summary>Find by stable reference; null when out of range or not found.</summary>
    public static LayoutElement? Find(PrintLayoutDefinition layout, LayoutElementRef r)
    {
        // An out-of-range band index gives null instead of throwing, which lets callers pass stale
        // refs.
        if (r.Band < 0 || r.Band >= layout.Bands.Count) return null;
        return ElementsOf(layout.Bands[r.Band], r.Part).FirstOrDefault(e => e.Id == r.Id);
    }

    /// <summary>Snap a value onto the grid (grid 0 rounds to 2dp).</summary>
    public static decimal Snap(decimal v, decimal grid) =>
        grid > 0m ? Math.Round(v / grid, MidpointRounding.AwayFromZero) * grid : Math.Round(v, 2, MidpointRounding.AwayFromZero);

    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>Clamp an element inside its part's outer width/height.</summary>
    public static void Clamp(LayoutElement e, decimal maxW, decimal maxH)
    {
        var isLine = e.Type == "line";
        // A line keeps a zero thickness on its thin axis. A horizontal line (W >= H) may have H =
        // 0, a vertical one may have W = 0, and every other element stays at least MinSizeMm on
        // both axes.
        var w = Math.Max(isLine && e.H > e.W ? 0m : MinSizeMm, Math.Min(e.W, maxW));
        // maxH is floored at MinSizeMm because a header may be 0mm tall, and a zero ceiling would
        // squash elements below the minimum.
        var h = Math.Max(isLine && e.W >= e.H ? 0m : MinSizeMm, Math.Min(e.H, Math.Max(maxH, MinSizeMm)));
        e.W = R2(w);
        e.H = R2(h);
        // The position uses the unrounded w, so an element wider than the part is pinned at 0
        // instead of going negative.
        e.X = R2(Math.Min(Math.Max(0m, e.X), Math.Max(0m, maxW - w)));
        e.Y = R2(Math.Min(Math.Max(0m, e.Y), Math.Max(0m, maxH - h)));
    }

    /// <summary>Clamp by stable reference; no-op when the element is gone.</summary>
    public static void ClampIn(PrintLayoutDefinition layout, string kind, LayoutElementRef r)
    {
        var e = Find(layout, r);
        if (e is null) return;
        Clamp(e, ContentWidth(layout, kind), PartHeight(layout, layout.Bands[r.Band], r.Part));
    }

    /// <summary>Build a positioned element of the given kind.</summary>
    public static LayoutElement NewElement(string type, decimal x, decimal y)
    {
        var (w, h) = type switch
        {
            "text" => (40m, 5m),
            "field" => (45m, 5m),
            "formula" => (35m, 5m),
            "line" => (60m, 0m),
            "box" => (40m, 20m),
            "image" => (25m, 18m),
            "barcode" => (40m, 12m),
            "qrcode" => (20m, 20m),
            _ => (30m, 5m),
        };

        return new LayoutElement
        {
            Id = NewId(),
            Type = type,
            X = R2(x),
            Y = R2(y),
            W = w,
            H = h,
            Wrap = type is not ("text" or "field" or "formula"),
            BorderPt = type == "box" ? 0.75m : 0m,
            Symbology = type == "barcode" ? "code128" : null,
            Text = type == "text" ? "Text" : null,
        };
    }

    /// <summary>Short unique id.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>Add an element, clamped. Honors the element cap and band range.</summary>
    public static bool Add(PrintLayoutDefinition layout, string kind, int band, LayoutBandPart part, LayoutElement e)
    {
        // The cap counts header and body elements across all bands, so one full band blocks adds
        // everywhere.
        if (band < 0 || band >= layout.Bands.Count || Count(layout) >= MaxElements) return false;
        var target = layout.Bands[band];
        Clamp(e, ContentWidth(layout, kind), PartHeight(layout, target, part));
        ElementsOf(target, part).Add(e);
        return true;
    }

    /// <summary>Remove by reference, every part of every band.</summary>
    public static void Remove(PrintLayoutDefinition layout, IEnumerable<LayoutElementRef> refs)
    {
        // Only the Id is matched, in every band and part, so a ref's Band and Part are ignored
        // here.
        var drop = refs.Select(r => r.Id).ToHashSet();
        foreach (var band in layout.Bands)
        {
            band.Elements.RemoveAll(e => drop.Contains(e.Id));
            band.HeaderElements.RemoveAll(e => drop.Contains(e.Id));
        }
    }

    /// <summary>Move references by a delta and re-clamp (arrow keys and drag).</summary>
    public static void Move(PrintLayoutDefinition layout, string kind, IEnumerable<LayoutElementRef> refs, decimal dx, decimal dy)
    {
        foreach (var r in refs)
        {
            var e = Find(layout, r);
            if (e is null) continue;
            e.X += dx;
            e.Y += dy;
            ClampIn(layout, kind, r);
        }
    }

    /// <summary>Deep copy with a fresh id.</summary>
    public static LayoutElement Copy(LayoutElement e)
    {
        var clone = JsonSerializer.Deserialize<LayoutElement>(
            JsonSerializer.Serialize(e, PrintLayoutDefinition.Json), PrintLayoutDefinition.Json)!;
        // A copy taken through JSON keeps every serialized property. A fresh id is needed so Find
        // and Remove can tell the copy from its source.
        clone.Id = NewId();
        return clone;
    }

    /// <summary>Duplicate references in place with a small offset; returns the copies' refs.</summary>
    public static List<LayoutElementRef> Duplicate(PrintLayoutDefinition layout, string kind, IReadOnlyList<LayoutElementRef> refs)
    {
        var copies = new List<LayoutElementRef>();
        foreach (var r in refs)
        {
            var src = Find(layout, r);
            if (src is null) continue;
            var copy = Copy(src);
            copy.X += 3m;
            copy.Y += 3m;
            // The copy goes into the source's own band and part. Once the element cap is reached,
            // Add refuses and that copy is silently left out of the result.
            if (Add(layout, kind, r.Band, r.Part, copy))
                copies.Add(r with { Id = copy.Id });
        }
        return copies;
    }

    /// <summary>Align the other references to the first: left/right/top/bottom/centerH/centerV/sameWidth/sameHeight.</summary>
    public static void Align(PrintLayoutDefinition layout, string kind, IReadOnlyList<LayoutElementRef> refs, string mode)
    {
        if (refs.Count < 2) return;
        var anchor = Find(layout, refs[0]);
        if (anchor is null) return;
        foreach (var r in refs.Skip(1))
        {
            var e = Find(layout, r); if (e is null) continue;
            switch (mode)
            {
                case "left": e.X = anchor.X; break;
                case "right": e.X = anchor.X + anchor.W - e.W; break;
                case "top": e.Y = anchor.Y; break;
                case "bottom": e.Y = anchor.Y + anchor.H - e.H; break;
                case "centerH": e.X = anchor.X + (anchor.W - e.W) / 2m; break;
                case "centerV": e.Y = anchor.Y + (anchor.H - e.H) / 2m; break;
                case "sameWidth": e.W = anchor.W; break;
                case "sameHeight": e.H = anchor.H; break;
            }
            // Alignment can push an element outside the part, for example aligning right to a wide
            // anchor, so each element is re-clamped.
            ClampIn(layout, kind, r);
        }
    }

    /// <summary>Space references evenly horizontally or vertically (needs 3+).</summary>
    public static void Distribute(PrintLayoutDefinition layout, string kind, IReadOnlyList<LayoutElementRef> refs, bool horizontal)
    {
        if (refs.Count < 3) return;
        // Stale refs are dropped before counting, so fewer than three live elements means there is
        // nothing to spread.
        var items = refs.Select(r => (r, e: Find(layout, r))).Where(x => x.e is not null)
            .Select(x => (x.r, e: x.e!)).OrderBy(x => horizontal ? x.e.X : x.e.Y).ToList();
        if (items.Count < 3) return;
        var first = items[0].e;
        var last = items[^1].e;
        var span = horizontal ? last.X + last.W - first.X : last.Y + last.H - first.Y;
        var sum = items.Sum(x => horizontal ? x.e.W : x.e.H);
        // The outer edges of the first and last items stay fixed, and the leftover space is split
        // equally. For edges 0..100 and widths 10, 20, 10, the gap is (100 - 40) / 2 = 30. The gap
        // can be negative when items overlap.
        var gap = (span - sum) / (items.Count - 1);
        var cursor = horizontal ? first.X : first.Y;
        foreach (var (r, e) in items)
        {
            if (horizontal) e.X = R2(cursor); else e.Y = R2(cursor);
            // The cursor advances by the element's size before ClampIn, so a clamp that shrinks
            // the element does not change where later items go.
            cursor += (horizontal ? e.W : e.H) + gap;
            ClampIn(layout, kind, r);
        }
    }

    /// <summary>Bring to front / push to back within its part collection.</summary>
    public static void Reorder(PrintLayoutDefinition layout, LayoutElementRef r, bool toFront)
    {
        if (r.Band < 0 || r.Band >= layout.Bands.Count) return;
        var list = ElementsOf(layout.Bands[r.Band], r.Part);
        var e = list.FirstOrDefault(x => x.Id == r.Id);
        if (e is null) return;
        // Position in the list is the z-order: the last element is drawn on top.
        list.Remove(e);
        if (toFront) list.Add(e);
        else list.Insert(0, e);
    }

    /// <summary>Resize one part's height (header may be 0, body never below 1mm, never above 1000mm).</summary>
    public static void SetBandHeight(PrintLayoutDefinition layout, string kind, int band, LayoutBandPart part, decimal heightMm)
    {
        if (band < 0 || band >= layout.Bands.Count) return;
        var b = layout.Bands[band];
        // The height is rounded before the 1000mm ceiling is applied. A header may collapse to 0,
        // but a body never goes below 1mm.
        var clamped = Math.Max(part == LayoutBandPart.Header ? 0m : 1m, Math.Min(1000m, R2(heightMm)));
        if (part == LayoutBandPart.Header) b.HeaderHeightMm = clamped;
        else b.HeightMm = clamped;
        var maxW = ContentWidth(layout, kind);
        // Elements are clamped to at least 1mm even in a 0mm header, matching Clamp's own floor.
        foreach (var e in ElementsOf(b, part)) Clamp(e, maxW, Math.Max(clamped, 1m));
    }

    /// <summary>Insert a section in a sensible position; returns its index.</summary>
    public static int AddBand(PrintLayoutDefinition layout, string kind, string? source = null)
    {
        var band = kind == "detail"
            ? new LayoutBand { Kind = kind, Source = source ?? "items", HeightMm = 6m, CanGrow = true, HeaderHeightMm = 7m }
            : new LayoutBand { Kind = kind, HeightMm = kind is "pageHeader" or "pageFooter" ? 8m : 20m };
        var index = layout.Bands.Count;
        // Page headers always go first, and page footers are appended at the end. Everything else
        // goes before any page footer, and a report header also goes before the first body band.
        if (kind == "pageHeader") index = 0;
        else if (kind != "pageFooter")
        {
            var footer = layout.Bands.FindIndex(b => b.Kind == "pageFooter");
            if (footer >= 0) index = footer;
            if (kind == "header")
            {
                var bodyAt = layout.Bands.FindIndex(b => b.Kind is "detail" or "footer" or "pageFooter");
                if (bodyAt >= 0) index = Math.Min(index, bodyAt);
            }
        }
        layout.Bands.Insert(index, band);
        return index;
    }

    /// <summary>Move a section one step up (-1) or down (+1) if a neighbor exists.</summary>
    public static bool MoveBand(PrintLayoutDefinition layout, int index, int delta)
    {
        var to = index + delta;
        // Both indices must be in range, so moving past either end is refused and returns false.
        if (index < 0 || index >= layout.Bands.Count || to < 0 || to >= layout.Bands.Count) return false;
        (layout.Bands[index], layout.Bands[to]) = (layout.Bands[to], layout.Bands[index]);
        return true;
    }

    /// <summary>Re-fit every element to the new page; label height follows LabelHeightMm.</summary>
    public static void Refit(PrintLayoutDefinition layout, string kind)
    {
        var maxW = ContentWidth(layout, kind);
        foreach (var b in layout.Bands)
        {
            // Label bands have no height of their own: it is kept equal to LabelHeightMm.
            if (b.Kind == "label") b.HeightMm = layout.Page.LabelHeightMm;
            foreach (var e in b.Elements) Clamp(e, maxW, b.Kind == "label" ? layout.Page.LabelHeightMm : b.HeightMm);
            foreach (var e in b.HeaderElements) Clamp(e, maxW, Math.Max(b.HeaderHeightMm, 1m));
        }
    }

    /// <summary>Apply a page change and re-fit every element (used by the page dialog).</summary>
    public static void ApplyPage(PrintLayoutDefinition layout, string kind, PageSetup page)
    {
        // The old width must be read before the page is replaced, because ContentWidth reads
        // layout.Page.
        var oldWidth = ContentWidth(layout, kind);
        layout.Page = page;
        var newWidth = ContentWidth(layout, kind);
        // Bands that opted in scale with the content width; label content keeps its
        // fixed label canvas.
        if (kind != "BarcodeLabel")
        {
            foreach (var band in layout.Bands.Where(b => b.StretchToWidth && b.Kind != "label"))
                ScaleBand(band, oldWidth, newWidth);
        }

        // Refit runs for every kind, so label layouts are still clamped to the new label size even
        // though nothing is scaled.
        Refit(layout, kind);
    }

    /// <summary>Rightmost element edge in a band.</summary>
    public static decimal Extent(LayoutBand band) => band.Elements.Concat(band.HeaderElements)
        .Select(e => e.X + e.W).DefaultIfEmpty(0m).Max();

    /// <summary>
    /// Scale one band's content span (leftmost to rightmost edge) onto the content
    /// width, starting at the margin. Not available for labels.
    /// </summary>
    public static bool FitBandToWidth(PrintLayoutDefinition layout, string kind, int band)
    {
        if (kind == "BarcodeLabel" || band < 0 || band >= layout.Bands.Count) return false;
        var b = layout.Bands[band];
        if (b.Kind == "label") return false;
        var span = Span(b);
        if (span is null || span.Value.to - span.Value.from <= 0m) return false;
        // This maps the band's own span onto the content width. For a span of 20..110 (90mm) and a
        // width of 180, f = 2 and the leftmost element moves to X = 0.
        var changed = ScaleBand(b, span.Value.to - span.Value.from, ContentWidth(layout, kind), span.Value.from);
        // Scaling can push heights or positions past the part, so every band is re-clamped
        // afterwards, not only this one.
        Refit(layout, kind);
        return changed;
    }

    /// <summary>Fit every opted-in band onto the content width, using one shared span.</summary>
    public static bool FitAllToWidth(PrintLayoutDefinition layout, string kind)
    {
        if (kind == "BarcodeLabel") return false;
        var bands = layout.Bands.Where(b => b.StretchToWidth && b.Kind != "label").ToList();
        // One shared span [min left, max right] across the bands keeps their columns
        // lined up after scaling.
        var spans = bands.Select(Span).Where(s => s is not null).Select(s => s!.Value).ToList();
        if (spans.Count == 0) return false;
        var from = spans.Min(s => s.from);
        var to = spans.Max(s => s.to);
        // Elements that all have zero width at the same X give no span to scale from, which would
        // mean dividing by zero.
        if (to - from <= 0m) return false;
        var width = ContentWidth(layout, kind);
        var changed = false;
        // The |= operator runs ScaleBand for every band even after one reports a change, because
        // || would short-circuit it.
        foreach (var b in bands) changed |= ScaleBand(b, to - from, width, from);
        Refit(layout, kind);
        return changed;
    }

    /// <summary>
    /// Scale every element from <c>oldWidth</c> to <c>newWidth</c>, measured from
    /// <c>from</c>, which moves to zero. Returns false when nothing would change.
    /// </summary>
    public static bool ScaleBand(LayoutBand band, decimal oldWidth, decimal newWidth, decimal from = 0m)
    {
        // Skipping when the width is unchanged and no shift is asked for keeps small rounding
        // noise from rewriting every element. With from = 0 and widths 180 and 180.005, nothing
        // moves.
        if (oldWidth <= 0m || newWidth <= 0m || (Math.Abs(newWidth - oldWidth) < 0.01m && Math.Abs(from) < 0.01m)) return false;
        var f = newWidth / oldWidth;
        foreach (var e in band.Elements.Concat(band.HeaderElements)) ScaleElement(e, f, oldWidth, from);
        return true;
    }

    /// <summary>Left/right span of a band's content: leftmost X and rightmost X + W.</summary>
    public static (decimal from, decimal to)? Span(LayoutBand band)
    {
        var all = band.Elements.Concat(band.HeaderElements).ToList();
        return all.Count == 0 ? null : (all.Min(e => e.X), all.Max(e => e.X + e.W));
    }

    /// <summary>
    /// Scaling of one element: an image/qrcode keeps its size and is anchored by the
    /// third of the width it sits in; a vertical rule only moves; everything else
    /// scales X and W.
    /// </summary>
    public static void ScaleElement(LayoutElement e, decimal f, decimal oldWidth, decimal from = 0m)
    {
        var left = e.X - from;
        if (e.Type is "image" or "qrcode")
        {
            // Right third pins the right edge, left third the left edge, the middle
            // keeps its centre.
            var centre = left + e.W / 2m;
            // Worked example with oldWidth 180 and f 1.5: thirds end at 60 and 120. A 20mm image
            // at left 150 has centre 160, so its right edge is pinned and it lands at (170 * 1.5)
            // - 20 = 235.
            e.X = centre < oldWidth / 3m ? left * f
                : centre > oldWidth * 2m / 3m ? (left + e.W) * f - e.W
                : centre * f - e.W / 2m;
            e.X = R2(Math.Max(0m, e.X));
            return;
        }
        // A line taller than wide counts as a vertical rule: only its X scales, so its zero width
        // stays zero.
        if (e.Type == "line" && e.H > e.W) { e.X = R2(Math.Max(0m, left * f)); return; }
        // X is measured from the span start, so a band scaled from 'from' is shifted so its
        // leftmost content sits at zero.
        e.X = R2(Math.Max(0m, left * f));
        e.W = R2(e.W * f);
    }

    // ------------------------------------------------------------- fields/inject

    /// <summary>Fields a section may host (document + page, bands add their own scope).</summary>
    public static HashSet<string> ScopesFor(PrintLayoutDefinition layout, string kind, int band, LayoutBandPart part)
    {
        if (kind == "BarcodeLabel") return new(StringComparer.OrdinalIgnoreCase) { "label", "document", "page", "items" };
        var b = band >= 0 && band < layout.Bands.Count ? layout.Bands[band] : null;
        return b?.Kind == "detail" && part == LayoutBandPart.Body
            ? new(StringComparer.OrdinalIgnoreCase) { "document", "page", b.Source ?? "items" }
            : new(StringComparer.OrdinalIgnoreCase) { "document", "page" };
    }

    private static bool IsNumeric(string type) => type is "number" or "money" or "qty" or "percent";

    /// <summary>A positioned field element for a catalog entry.</summary>
    public static LayoutElement FieldElement(DesignerFieldDto f, decimal x, decimal y, LayoutBand band, LayoutBandPart part)
    {
        var e = NewElement("field", x, y);
        var numeric = IsNumeric(f.Type);
        e.Field = f.Key;
        // Numeric fields get a narrow right-aligned cell. Keys ending in "Address" get a wide cell
        // that wraps.
        e.W = numeric ? 24m : f.Key.EndsWith("Address", StringComparison.Ordinal) ? 70m : 45m;
        e.H = band.Kind == "detail" && part == LayoutBandPart.Body
            ? Math.Max(3m, Math.Min(band.HeightMm, 5m)) : 5m;
        e.Align = numeric ? "right" : "left";
        e.Wrap = f.Key.EndsWith("Address", StringComparison.Ordinal) || f.Key == "Item.Name";
        return e;
    }

    /// <summary>
    /// Add a catalog field to a section: detail fields open a new column with a
    /// companion header cell; otherwise the field goes where it was dropped or below
    /// the last element. Returns the new element's reference, or null when it cannot be placed.
    /// </summary>
    public static LayoutElementRef? AddField(PrintLayoutDefinition layout, string kind, int band,
        LayoutBandPart part, DesignerFieldDto f, decimal? atX = null, decimal? atY = null, decimal grid = 1m)
    {
        if (band < 0 || band >= layout.Bands.Count) return null;
        // Scopes are compared case-insensitively, and a field outside the section's scopes is
        // rejected.
        if (!ScopesFor(layout, kind, band, part).Contains(f.Scope)) return null;
        var target = layout.Bands[band];

        // A fresh detail field opens a new column right of the existing ones, with a
        // bold label above it when the band has a header.
        if (target.Kind == "detail" && part == LayoutBandPart.Body && atX is null)
        {
            var right = ElementsOf(target, LayoutBandPart.Body).Concat(ElementsOf(target, LayoutBandPart.Header))
                .Select(e => e.X + e.W).DefaultIfEmpty(0m).Max();
            // The new column starts 1mm right of the rightmost body or header edge, or at 0 in an
            // empty band.
            var elem = FieldElement(f, right == 0 ? 0m : right + 1m, 0.5m, target, part);
            // The width is trimmed to the space left, but never below 8mm, and Add's clamp then
            // pulls the element back inside.
            elem.W = Math.Min(elem.W, Math.Max(8m, ContentWidth(layout, kind) - elem.X));
            if (!Add(layout, kind, band, LayoutBandPart.Body, elem)) return null;
            if (target.HeaderHeightMm > 0)
            {
                var label = NewElement("text", elem.X, 0.5m);
                label.Text = f.Label;
                label.W = elem.W;
                label.H = Math.Max(3m, target.HeaderHeightMm - 1m);
                label.Bold = true;
                label.Align = elem.Align;
                label.Wrap = true;
                // If the header label cannot be added because of the cap, the body field is still
                // kept.
                Add(layout, kind, band, LayoutBandPart.Header, label);
            }
            return new LayoutElementRef(band, LayoutBandPart.Body, elem.Id);
        }

        var h = 5m;
        decimal x, y;
        if (atX is null)
            (x, y) = NextSpot(layout, band, part, h, grid);
        else
        {
            // Explicit placement is exactly where the user dropped it, snapped to
            // the canvas grid.
            x = Snap(atX.Value, grid);
            y = Snap(atY ?? 0m, grid);
        }
        var el = FieldElement(f, x, y, target, part);
        if (!Add(layout, kind, band, part, el)) return null;
        return new LayoutElementRef(band, part, el.Id);
    }

    /// <summary>Where the next element goes: below the last one when it fits, otherwise at the top, 2mm in.</summary>
    public static (decimal x, decimal y) NextSpot(PrintLayoutDefinition layout, int band, LayoutBandPart part, decimal h, decimal grid)
    {
        var target = layout.Bands[band];
        var list = ElementsOf(target, part);
        var lastBottom = list.Select(e => e.Y + e.H).DefaultIfEmpty(0m).Max();
        var max = PartHeight(layout, target, part);
        if (lastBottom + h <= max)
            return (0m, lastBottom == 0 ? 0m : Snap(lastBottom + 0.5m, grid));
        // When the part is full, the element is placed at the top 2mm in, so it stays visible
        // instead of being clamped onto the bottom edge.
        return (2m, 0m);
    }

    // -------------------------------------------------------------- validation

    /// <summary>Validation problems worth showing: paper, margin, label and font size issues.</summary>
    public static List<string> PageProblems(PrintLayoutDefinition layout, string kind) =>
        PrintLayoutRenderer.Validate(layout, kind)
            .Where(p => p.Contains("Paper", StringComparison.Ordinal)
                     || p.Contains("margin", StringComparison.OrdinalIgnoreCase)
                     || p.Contains("label", StringComparison.OrdinalIgnoreCase)
                     || p.Contains("font size", StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>An empty starting definition so the builder always has something to edit.</summary>
    public static PrintLayoutDefinition Empty(string kind)
    {
        var layout = new PrintLayoutDefinition();
        if (kind == "BarcodeLabel")
        {
            layout.Page.WidthMm = 50m;
            // The label page height is set to zero here. Label layouts take their size from
            // LabelWidthMm and LabelHeightMm, not the page.
            layout.Page.HeightMm = 0m;
            layout.Page.MarginTopMm = layout.Page.MarginBottomMm = layout.Page.MarginLeftMm = layout.Page.MarginRightMm = 0m;
            layout.Page.FontSizePt = 7m;
            layout.Bands.Add(new LayoutBand { Kind = "label", HeightMm = layout.Page.LabelHeightMm });
        }
        else
        {
            layout.Bands.Add(new LayoutBand { Kind = "header", HeightMm = 40m });
            layout.Bands.Add(new LayoutBand { Kind = "detail", Source = "items", HeightMm = 6m, CanGrow = true, HeaderHeightMm = 7m });
            layout.Bands.Add(new LayoutBand { Kind = "footer", HeightMm = 40m });
        }
        return layout;
    }
}
