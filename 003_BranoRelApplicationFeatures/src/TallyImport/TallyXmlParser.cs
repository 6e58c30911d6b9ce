/*
 * Reads a Tally XML export as a stream and turns it into parsed masters, vouchers and stock
 * closing balances. ReadTallyMessages passes the text through TallyXmlRepairTextReader, which
 * rewrites malformed markup chunk by chunk, then has an XmlReader load one recognised subtree at a
 * time. The public Parse methods take GROUP, LEDGER, VOUCHER and similar elements either from that
 * subtree itself or from its direct children; ParseStockClosing instead searches all descendants.
 * Text, Attr, ChildEls and LastChild match names case-insensitively by local name. The value
 * helpers turn Tally's number, date, quantity and rate text into decimals and dates, falling back
 * to null or defaults instead of throwing.
 */
using BranoRel.Application.Features.TallyImport.Dtos;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace BranoRel.Application.Features.TallyImport;

/// <summary>
/// TallyXmlParser — Streams the decompressed <strong>tallyxml.xml</strong> one
/// <c>&lt;TALLYMESSAGE&gt;</c> subtree at a time. Never holds the whole file in memory.
///
/// XML namespace caveat: Tally often declares a default namespace
/// (<c>xmlns="Tally.ReportMessage"</c>). Element names are therefore matched via
/// <see cref="XElement.Name"/>.<c>LocalName</c>, which ignores namespaces.
/// </summary>
public static class TallyXmlParser
{
    /// <summary>
    /// Defensive reader settings for Tally's dialect of "XML": character checking is off,
    /// DTDs are ignored, and whitespace and comments are skipped. Markup repairs are done by
    /// <see cref="TallyXmlRepairTextReader"/> before the reader sees the text.
    /// </summary>
    private static XmlReaderSettings ReaderSettings => new()
    {
        CheckCharacters = false,
        DtdProcessing = DtdProcessing.Ignore,
        IgnoreWhitespace = true,
        IgnoreComments = true
    };

    // ── Masters ──────────────────────────────────────────────────

    public static ParsedTallyMasters ParseMasters(Stream xmlStream)
    {
        // Each master kind has its own list, and elements keep their export order within that
        // list.
        var groups = new List<ParsedTallyGroup>();
        var stockGroups = new List<ParsedTallyStockItemGroup>();
        var ledgers = new List<ParsedTallyLedger>();
        var units = new List<ParsedTallyUnit>();
        var stockItems = new List<ParsedTallyStockItem>();
        var voucherTypes = new List<ParsedTallyVoucherType>();

        // A yielded element is either a TALLYMESSAGE wrapper or a bare master element. So each
        // kind is taken from the element itself when its name matches, otherwise from its direct
        // children only. A LEDGER nested deeper than one level below the yielded element is not
        // collected.
        foreach (var el in ReadTallyMessages(xmlStream))
        {
            var local = el.Name.LocalName;

            if (local.Equals("GROUP", StringComparison.OrdinalIgnoreCase)) groups.Add(ParseGroup(el));
            else foreach (var direct in el.Elements().Where(e => e.Name.LocalName.Equals("GROUP", StringComparison.OrdinalIgnoreCase))) groups.Add(ParseGroup(direct));

            if (local.Equals("STOCKGROUP", StringComparison.OrdinalIgnoreCase)) stockGroups.Add(ParseStockGroup(el));
            else foreach (var direct in el.Elements().Where(e => e.Name.LocalName.Equals("STOCKGROUP", StringComparison.OrdinalIgnoreCase))) stockGroups.Add(ParseStockGroup(direct));

            // Example: <TALLYMESSAGE><LEDGER NAME="Cash"/></TALLYMESSAGE> fails the name test on
            // the wrapper, and the child scan then adds Cash.
            if (local.Equals("LEDGER", StringComparison.OrdinalIgnoreCase)) ledgers.Add(ParseLedger(el));
            else foreach (var direct in el.Elements().Where(e => e.Name.LocalName.Equals("LEDGER", StringComparison.OrdinalIgnoreCase))) ledgers.Add(ParseLedger(direct));

            if (local.Equals("UNIT", StringComparison.OrdinalIgnoreCase)) units.Add(ParseUnit(el));
            else foreach (var direct in el.Elements().Where(e => e.Name.LocalName.Equals("UNIT", StringComparison.OrdinalIgnoreCase))) units.Add(ParseUnit(direct));

            if (local.Equals("STOCKITEM", StringComparison.OrdinalIgnoreCase)) stockItems.Add(ParseStockItem(el));
            else foreach (var direct in el.Elements().Where(e => e.Name.LocalName.Equals("STOCKITEM", StringComparison.OrdinalIgnoreCase))) stockItems.Add(ParseStockItem(direct));

            if (local.Equals("VOUCHERTYPE", StringComparison.OrdinalIgnoreCase)) voucherTypes.Add(ParseVoucherType(el));
            else foreach (var direct in el.Elements().Where(e => e.Name.LocalName.Equals("VOUCHERTYPE", StringComparison.OrdinalIgnoreCase))) voucherTypes.Add(ParseVoucherType(direct));
        }

        // The constructor takes groups, ledgers, units, stock items, stock groups and voucher
        // types in that order, which differs from the order of the lists above.
        return new ParsedTallyMasters(groups, ledgers, units, stockItems, stockGroups, voucherTypes);
    }

    // ── Vouchers ─────────────────────────────────────────────────

    public static IReadOnlyList<ParsedTallyVoucher> ParseVouchers(Stream xmlStream)
    {
        var result = new List<ParsedTallyVoucher>();

        // This is the strict variant. An XmlException from broken markup, or any exception from
        // ParseVoucher, propagates out of the foreach, and every voucher collected so far is lost
        // with it.
        foreach (var el in ReadTallyMessages(xmlStream))
        {
            var local = el.Name.LocalName;
            if (local.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase)) result.Add(ParseVoucher(el));
            else foreach (var direct in el.Elements().Where(e => e.Name.LocalName.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase))) result.Add(ParseVoucher(direct));
        }
        return result;
    }

    /// <summary>
    /// The tolerant sibling of ParseVouchers: an EMPTY VOUCHER shell contributes no voucher
    /// and no problem (it counts as skipped-empty), any voucher element that fails to read is
    /// recorded as a problem and skipped, and XML that breaks mid-export keeps every voucher
    /// read BEFORE the break (TruncatedXml).
    /// </summary>
    public static TallyVoucherParseResult ParseVouchersTolerant(Stream xmlStream)
    {
        var result = new List<ParsedTallyVoucher>();
        var problems = new List<TallyVoucherParseProblem>();
        // candidates counts every VOUCHER element seen, including empty shells and ones that fail.
        // So candidates equals parsed vouchers plus skippedEmpty plus per-voucher problems.
        int candidates = 0, skippedEmpty = 0;
        bool wellFormed = true;

        // The enumerator is driven by hand because the XmlReader throws from inside MoveNext.
        // Wrapping only that call catches a break in the markup while keeping what was already
        // parsed. The using disposes the reader chain even after the early break.
        using var iterator = ReadTallyMessages(xmlStream).GetEnumerator();
        for (; ; )
        {
            XElement message;
            try
            {
                // When this throws, the element being loaded at the break is lost whole, since
                // XNode.ReadFrom throws before returning any part of it.
                if (!iterator.MoveNext()) break;
                message = iterator.Current;
            }
            catch (Exception ex)
            {
                // An XmlReader cannot continue after a parse error, so the loop stops here. For an
                // XmlException, the line and position refer to the repaired text the reader saw,
                // which can differ from the raw file where references were rewritten.
                wellFormed = false;
                string where = ex is XmlException xe ? $" (line {xe.LineNumber}, position {xe.LinePosition})" : string.Empty;
                problems.Add(new TallyVoucherParseProblem(null,
                    $"The XML is malformed or was cut off after {candidates} complete voucher element(s){where}: {ex.Message}", TruncatedXml: true));
                break;
            }

            // Same selection as ParseVouchers: the element itself if it is a VOUCHER, else its
            // direct VOUCHER children. A TALLYMESSAGE with no voucher child adds nothing and
            // counts nothing.
            var vouchers = message.Name.LocalName.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase)
                ? new List<XElement> { message }
                : message.Elements().Where(e => e.Name.LocalName.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var el in vouchers)
            {
                candidates++;
                // The shell check runs before parsing. Otherwise ParseVoucher would fill in the
                // fallback type name and today's date, and an empty VOUCHER would become a
                // voucher.
                if (IsEmptyVoucherShell(el)) { skippedEmpty++; continue; }
                try
                {
                    result.Add(ParseVoucher(el));
                }
                catch (Exception ex)
                {
                    // The problem is keyed by the GUID child text, else the GUID attribute, else
                    // the REMOTEID attribute, so the caller can name the failed voucher. A missing
                    // or blank key gives null.
                    problems.Add(new TallyVoucherParseProblem(
                        NullIfBlank(Text(el, "GUID") ?? Attr(el, "GUID") ?? Attr(el, "REMOTEID")),
                        $"Voucher element #{candidates} could not be read: {ex.Message}", TruncatedXml: false));
                }
            }
        }

        return new TallyVoucherParseResult(result, candidates, problems, wellFormed, skippedEmpty);
    }

    /// <summary>
    /// A VOUCHER element carrying no voucher data at all — no date, no number and no named
    /// ledger, stock item or bill under it. Such shells are skipped, never presented as problems.
    /// </summary>
    private static bool IsEmptyVoucherShell(XElement el)
    {
        // Each field is read as child text first and attribute second. A present but empty child
        // returns an empty string rather than null, so the attribute is then not consulted.
        if (!string.IsNullOrWhiteSpace(Text(el, "DATE") ?? Attr(el, "DATE"))) return false;
        if (!string.IsNullOrWhiteSpace(Text(el, "EFFECTIVEDATE") ?? Attr(el, "EFFECTIVEDATE"))) return false;
        if (!string.IsNullOrWhiteSpace(Text(el, "VOUCHERNUMBER") ?? Attr(el, "VOUCHERNUMBER"))) return false;
        // A non-blank LEDGERNAME, STOCKITEMNAME or BILLNAME at any depth marks the voucher as
        // real. For example, a shell holding only
        // <ALLLEDGERENTRIES.LIST><LEDGERNAME/></ALLLEDGERENTRIES.LIST> still counts as empty.
        return !el.Descendants().Any(d =>
        {
            var name = d.Name.LocalName;
            return (name.Equals("LEDGERNAME", StringComparison.OrdinalIgnoreCase)
                 || name.Equals("STOCKITEMNAME", StringComparison.OrdinalIgnoreCase)
                 || name.Equals("BILLNAME", StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(d.Value);
        });
    }

    /// <summary>Closing balances per STOCKITEM — a Current Stock Details export, or master+transaction exports carrying CLOSINGBALANCE.</summary>
    public static IReadOnlyList<ParsedTallyStockClosing> ParseStockClosing(Stream xmlStream)
    {
        // Unlike the master and voucher readers, this one searches all descendants for STOCKITEM,
        // so items nested at any depth under a message are found.
        var result = new List<ParsedTallyStockClosing>();
        foreach (var el in ReadTallyMessages(xmlStream))
        {
            // A STOCKITEM zone is itself the item; otherwise look for STOCKITEM elements below the message.
            IEnumerable<XElement> items = el.Name.LocalName.Equals("STOCKITEM", StringComparison.OrdinalIgnoreCase)
                ? new[] { el }
                : el.Descendants().Where(e => e.Name.LocalName.Equals("STOCKITEM", StringComparison.OrdinalIgnoreCase));
            foreach (var item in items)
            {
                // Items without a usable name are dropped. A NAME attribute wins over a NAME
                // child.
                var name = NullIfBlank(Attr(item, "NAME") ?? Text(item, "NAME"));
                if (name is null) continue;

                // Example: '(-)12 Nos' strips to '12 Nos' and sets balNeg. It parses to (12,
                // 'Nos'), and the quantity is then forced to -12.
                string? closingRaw = StripBrackets(Text(item, "CLOSINGBALANCE"), out bool balNeg);
                var (balQty, balUnit) = ParseQtyWithUnit(closingRaw);
                if (balNeg) balQty = -Math.Abs(balQty);

                // isCredit is computed on the stripped text. It is true when the text is empty or
                // has no '-' after an optional leading one. '5 Nos' and '-5 Nos' give true; '10-2
                // Nos' gives false because of its inner '-'.
                string openForSign = (closingRaw ?? string.Empty).Trim();
                int signAfter = (openForSign.StartsWith('-') ? 1 : 0);
                bool isCredit = openForSign.Length == 0 || openForSign.IndexOf('-', signAfter) < 0;

                string? valRaw = StripBrackets(Text(item, "CLOSINGVALUE"), out bool valNeg);
                // Commas are removed and a bracketed value is made negative, so '(-)1,250.00'
                // becomes -1250.00. An absent or unparseable value becomes 0.
                decimal closingValue = ParseDecimal(valRaw?.Replace(",", "")) ?? 0m;
                if (valNeg) closingValue = -Math.Abs(closingValue);

                // The unit comes from the closing balance text when it carries one, else from
                // BASEUNITS.
                result.Add(new ParsedTallyStockClosing(
                    name, MasterGuid(item), balUnit ?? NullIfBlank(Text(item, "BASEUNITS")), balQty, isCredit, closingValue));
            }
        }
        return result;
    }

    /// <summary>
    /// Two negative notations are recognised: a '(-)' prefix, and a value that opens with '(' and
    /// contains ')'. For '(500)' the leading '(' and the first ')' are removed, giving '500' with
    /// negative set. Blank input comes back unchanged with negative false.
    /// </summary>
    private static string? StripBrackets(string? raw, out bool negative)
    {
        negative = false;
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        string s = raw.Trim();
        if (s.StartsWith("(-)", StringComparison.Ordinal)) { negative = true; s = s[3..].Trim(); return s; }
        if (s.StartsWith('(') && s.Contains(')')) { negative = true; s = s.Remove(s.IndexOf(')'), 1).Remove(0, 1).Trim(); return s; }
        return s;
    }

    /// <summary>Yield each recognised message or master/voucher subtree from the decompressed stream.</summary>
    private static IEnumerable<XElement> ReadTallyMessages(Stream xmlStream)
    {
        // The repair reader cleans Tally's malformed markup before the XmlReader sees it.
        using var repaired = new TallyXmlRepairTextReader(new StreamReader(xmlStream, detectEncodingFromByteOrderMarks: true));
        // The XmlReader reads the repaired text, not the raw stream. Ending or disposing the
        // enumeration disposes both readers. The repair reader's Dispose then disposes the
        // StreamReader and, with it, the stream passed in.
        using var xml = XmlReader.Create(repaired, ReaderSettings);
        // The first Read moves onto the first node. The loop then either consumes a whole target
        // subtree or steps one node.
        xml.Read();

        while (!xml.EOF)
        {
            // XNode.ReadFrom leaves the reader on the node after the subtree, so this branch must
            // not call Read as well, or a following sibling such as the next VOUCHER would be
            // skipped. Target names nested inside a yielded subtree are not yielded again.
            if (xml.NodeType == XmlNodeType.Element && IsTargetNode(xml.LocalName))
            {
                yield return (XElement)XNode.ReadFrom(xml);   // loads just this subtree
            }
            else
            {
                xml.Read();
            }
        }
    }

    /// <summary>
    /// TallyXmlRepairTextReader — a TextReader decorator that neutralizes the markup
    /// malformations Tally ships in its own export dialect: raw ampersands and '&lt;' in text
    /// and attribute values, illegal numeric references (&amp;#x1F;), illegal characters, lone
    /// surrogates and colons in tag names. Works chunk by chunk as the XmlReader consumes it;
    /// structure state (tag / comment / CDATA) is carried across chunk boundaries, and a short
    /// holdback keeps a partial '&lt;' or reference whole across the seam.
    /// </summary>
    private sealed class TallyXmlRepairTextReader : TextReader
    {
        /// <summary>
        /// Text is ordinary content and Tag is inside '&lt;...&gt;' markup. Special covers '&lt;!'
        /// and '&lt;?' constructs other than comments and CDATA. Comment and CData pass content
        /// through until their closing sequence.
        /// </summary>
        private enum Mode { Text, Tag, Special, Comment, CData }

        private TextReader _inner;
        /// <summary>
        /// Bounds how far after '&amp;' a ';' is searched for: eleven characters, enough for
        /// '&amp;#x10FFFF;'. HoldBackFrom uses the same bound for a tail that starts with '&amp;'.
        /// </summary>
        private const int MaxReferenceLength = 12;
        /// <summary>
        /// Raw characters are read from the inner reader into this buffer, up to 8192 per Fill.
        /// </summary>
        private readonly char[] _raw = new char[8192];
        /// <summary>
        /// _pending holds already transformed text and _pendingPos the next character to hand out.
        /// All three Read/Peek methods serve from it.
        /// </summary>
        private string _pending = string.Empty;
        private int _pendingPos;
        /// <summary>
        /// Raw text held back from the end of the previous chunk, placed in front of the next chunk
        /// before transforming.
        /// </summary>
        private string _carry = string.Empty;
        private bool _eof;
        /// <summary>
        /// _mode, _quote, _prev1 and _prev2 live on the instance, so a tag, quoted value or comment
        /// split across two reads is still recognised.
        /// </summary>
        private Mode _mode = Mode.Text;
        /// <summary>
        /// The open attribute quote character, or '\0' when outside a quoted value.
        /// </summary>
        private char _quote;
        /// <summary>
        /// _prev1 is the last character seen in comment or CDATA mode and _prev2 the one before.
        /// Together they detect '--&gt;' and ']]&gt;' across chunk seams.
        /// </summary>
        private char _prev1;
        private char _prev2;

        public TallyXmlRepairTextReader(TextReader inner)
        {
            _inner = inner;
        }

        public override int Read(char[] buffer, int index, int count)
        {
            // Fill can leave _pending empty when a whole chunk is held back, so it is called in a
            // loop until text is ready or the inner reader is exhausted.
            if (count <= 0) return 0;
            while (_pendingPos >= _pending.Length && !_eof) Fill();
            // Returning 0 signals end of text only once _eof is set and the carried tail has been
            // flushed through Transform.
            if (_pendingPos >= _pending.Length) return 0;
            // At most the rest of the current transformed chunk is copied. A larger request is
            // answered over several calls.
            int n = Math.Min(count, _pending.Length - _pendingPos);
            _pending.CopyTo(_pendingPos, buffer, index, n);
            _pendingPos += n;
            return n;
        }

        public override int Read()
        {
            while (_pendingPos >= _pending.Length && !_eof) Fill();
            if (_pendingPos >= _pending.Length) return -1;
            return _pending[_pendingPos++];
        }

        public override int Peek()
        {
            while (_pendingPos >= _pending.Length && !_eof) Fill();
            // Peek fills like Read but does not advance _pendingPos.
            return _pendingPos >= _pending.Length ? -1 : _pending[_pendingPos];
        }

        private void Fill()
        {
            int n = _inner.Read(_raw, 0, _raw.Length);
            string chunk;
            // At end of input the held-back tail is transformed as it stands, with no further
            // holdback. So a trailing '&am' becomes '&amp;am' at this point.
            if (n <= 0)
            {
                _eof = true;
                chunk = _carry;
                _carry = string.Empty;
            }
            else
            {
                // Putting the carried tail first makes a '<', a reference or a surrogate pair
                // split by the previous read whole again.
                chunk = _carry + new string(_raw, 0, n);
                _carry = string.Empty;
                // The tail that might continue into the next read is held back so that Transform
                // sees, for example, "<!--" or "&amp;" whole. Without this, a split "&am" would be
                // re-encoded as "&amp;am".
                int holdBack = HoldBackFrom(chunk);
                if (holdBack >= 0)
                {
                    // Example: a chunk ending in 'A &am' is held back from the '&'. If the next
                    // read begins with 'p;', Transform then sees '&amp;' intact.
                    _carry = chunk[holdBack..];
                    chunk = chunk[..holdBack];
                }
            }

            // Transform both reads and updates the mode fields, so chunks must pass through it
            // strictly in stream order.
            _pending = Transform(chunk);
            _pendingPos = 0;
        }

        /// <summary>Start of a tail ('&lt;', '&amp;' reference or high surrogate) that could continue across the chunk seam, or -1.</summary>
        private static int HoldBackFrom(string chunk)
        {
            // The earliest of the three candidate positions wins, so a single cut keeps every
            // incomplete construct in the carry.
            int holdBack = -1;
            int lt = chunk.LastIndexOf('<');
            // A '<' within the last nine characters with no '>' after it may be the start of
            // '<!--', '<![CDATA[' or a tag. Its following character decides between Text and Tag
            // handling.
            if (lt >= 0 && chunk.Length - lt < 10 && chunk.IndexOf('>', lt) < 0) holdBack = lt;
            int amp = chunk.LastIndexOf('&');
            // An '&' within the last eleven characters with no ';' after it may be an unfinished
            // reference.
            if (amp >= 0 && chunk.Length - amp < MaxReferenceLength && chunk.IndexOf(';', amp) < 0)
                if (holdBack < 0 || amp < holdBack) holdBack = amp;
            int last = chunk.Length - 1;
            // A trailing high surrogate is kept for its low half. Otherwise each half would be
            // seen alone, one in each chunk, and both would turn into spaces.
            if (last >= 0 && char.IsHighSurrogate(chunk[last]))
                if (holdBack < 0 || last < holdBack) holdBack = last;
            return holdBack;
        }

        private string Transform(string text)
        {
            if (text.Length == 0) return text;
            var sb = new System.Text.StringBuilder(text.Length + 16);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                // Surrogate pairs pass through; a lone surrogate becomes a space.
                if (char.IsSurrogate(c))
                {
                    // A complete high-low pair is copied unchanged and i skips the low half. A low
                    // surrogate on its own, or a high one not followed by a low, is written as a
                    // single space.
                    if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    {
                        sb.Append(c).Append(text[i + 1]);
                        i++;
                    }
                    else sb.Append(' ');
                    continue;
                }

                // Surrogates are handled before this switch, so they never reach the mode logic or
                // AppendLegal.
                switch (_mode)
                {
                    case Mode.Text:
                        if (c == '<')
                        {
                            // next is '\0' only when '<' is the last character of the text, which
                            // the holdback limits to the end of input. That case is treated as a
                            // tag start.
                            char next = i + 1 < text.Length ? text[i + 1] : '\0';
                            // Entering comment or CDATA mode resets the two-character history, so
                            // a '-' or ']' from earlier text cannot end the new section early. The
                            // opener is copied whole and i skips past it.
                            if (string.CompareOrdinal(text, i, "<!--", 0, 4) == 0) { _mode = Mode.Comment; _prev1 = _prev2 = '\0'; sb.Append("<!--"); i += 3; continue; }
                            if (string.CompareOrdinal(text, i, "<![CDATA[", 0, 9) == 0) { _mode = Mode.CData; _prev1 = _prev2 = '\0'; sb.Append("<![CDATA["); i += 8; continue; }
                            // '<!' not followed by '--' or '[CDATA[', as in a DOCTYPE, and '<?'
                            // processing instructions pass through until the next '>'.
                            if (next == '!' || next == '?') { _mode = Mode.Special; sb.Append(c); continue; }
                            // A '<' followed by a letter, '_' or '/' opens a start or end tag.
                            // Anything else, such as '< 5' or '<=', falls through and is written
                            // as '&lt;'.
                            if (next == '\0' || next == '/' || next == '_' || char.IsLetter(next)) { _mode = Mode.Tag; _quote = '\0'; sb.Append(c); continue; }
                            // A '<' that cannot start a tag is text: entity-encode it.
                            sb.Append("&lt;");
                        }
                        else if (c == '&') i = AppendAmpersand(text, i, sb);
                        else AppendLegal(c, sb);
                        break;
                    // Outside quotes, a ':' in a tag or attribute name becomes '.', so 'UDF:NAME'
                    // is read as the plain local name 'UDF.NAME' and needs no namespace
                    // declaration. A quote character opens a value, and '>' returns to text mode.
                    case Mode.Tag:
                        // Inside a quoted attribute value a raw '<' is illegal XML, so it is
                        // encoded. '&' gets the same reference check as in text.
                        if (_quote != 0)
                        {
                            if (c == _quote) { _quote = '\0'; sb.Append(c); }
                            else if (c == '&') i = AppendAmpersand(text, i, sb);
                            else if (c == '<') sb.Append("&lt;");
                            else AppendLegal(c, sb);
                        }
                        else if (c == '"' || c == '\'') { _quote = c; sb.Append(c); }
                        else if (c == '>') { _mode = Mode.Text; sb.Append(c); }
                        else if (c == ':') sb.Append('.');
                        else AppendLegal(c, sb);
                        break;
                    case Mode.Comment:
                    case Mode.CData:
                    {
                        // term is the repeated character of the closer: '-' for '-->' and ']' for
                        // ']]>'. A '>' ends the section only when the two characters before it are
                        // both term.
                        char term = _mode == Mode.Comment ? '-' : ']';
                        if (c == '>' && _prev1 == term && _prev2 == term) _mode = Mode.Text;
                        _prev2 = _prev1;
                        _prev1 = c;
                        // Content inside comments and CDATA is not entity-checked, because the
                        // XmlReader does not decode references there. Only illegal characters are
                        // replaced.
                        AppendLegal(c, sb);
                        break;
                    }
                    default: // Special <!DOCTYPE ...> and <?...?>
                        // Special mode ends at the first '>' it meets.
                        if (c == '>') _mode = Mode.Text;
                        AppendLegal(c, sb);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Emit one of the five standard entities or a legal numeric reference untouched; a
        /// numeric reference to an illegal code point becomes a space; any other ampersand is
        /// entity-encoded so the raw text survives the entity decoder intact.
        /// </summary>
        private static int AppendAmpersand(string text, int i, System.Text.StringBuilder sb)
        {
            // Only the next eleven characters are searched for ';'. A longer run is never treated
            // as a reference.
            int scan = Math.Min(text.Length, i + MaxReferenceLength);
            int semi = -1;
            for (int j = i + 1; j < scan; j++) { if (text[j] == ';') { semi = j; break; } }
            // semi > i + 1 excludes '&;', so the body has at least one character, which body[0]
            // below needs.
            if (semi > i + 1)
            {
                var body = text.AsSpan(i + 1, semi - i - 1);
                if (body.SequenceEqual("amp") || body.SequenceEqual("lt") || body.SequenceEqual("gt") || body.SequenceEqual("quot") || body.SequenceEqual("apos"))
                {
                    // Returning semi makes the caller's loop resume after the ';', so the
                    // reference is not processed a second time.
                    sb.Append(text, i, semi - i + 1);
                    return semi;
                }
                if (body[0] == '#' && TryParseCharReference(body, out int cp))
                {
                    // An illegal code point such as "&#x1F;" becomes a single space, mirroring
                    // AppendLegal for raw characters. A legal reference is kept verbatim for the
                    // XmlReader to decode.
                    if (IsLegalCodePoint(cp)) sb.Append(text, i, semi - i + 1);
                    else sb.Append(' ');
                    return semi;
                }
            }
            // Example: 'A & B' becomes 'A &amp; B'. '&nbsp;' becomes '&amp;nbsp;', so the
            // XmlReader returns the literal text '&nbsp;' instead of rejecting an undeclared
            // entity. Returning i marks only the '&' as consumed.
            sb.Append("&amp;");
            return i;
        }

        /// <summary>Value of a numeric reference body ('#65' decimal, '#x1F' hex).</summary>
        private static bool TryParseCharReference(ReadOnlySpan<char> body, out int codePoint)
        {
            // Example: '#x1F' is hex with digits '1F', giving 31; '#65' is decimal, giving 65. A
            // bare '#x' has no digits and fails.
            codePoint = 0;
            bool hex = body.Length > 1 && (body[1] == 'X' || body[1] == 'x');
            var digits = body[(hex ? 2 : 1)..];
            // NumberStyles.None rejects signs and whitespace, and AllowHexSpecifier takes digits
            // only with no "0x". Values that overflow int fail and end up as "&amp;".
            return !digits.IsEmpty && int.TryParse(digits, hex ? System.Globalization.NumberStyles.AllowHexSpecifier : System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out codePoint);
        }

        /// <summary>XML 1.0 §2.2 Char: tab, LF, CR, U+0020..U+D7FF, U+E000..U+FFFD, U+10000..U+10FFFF.</summary>
        private static bool IsLegalCodePoint(int cp) => cp is 9 or 10 or 13
            || (cp >= 32 && cp <= 0xD7FF) || (cp >= 0xE000 && cp <= 0xFFFD) || (cp >= 0x10000 && cp <= 0x10FFFF);

        /// <summary>
        /// An illegal character, such as a control character below U+0020 other than tab, LF and
        /// CR, or U+FFFE, becomes one space.
        /// </summary>
        private static void AppendLegal(char c, System.Text.StringBuilder sb)
            => sb.Append(IsLegalXmlChar(c) ? c : ' ');

        /// <summary>
        /// Surrogate code units fall outside these ranges, but Transform handles them before any
        /// call reaches this check.
        /// </summary>
        private static bool IsLegalXmlChar(char c) => c is '\t' or '\n' or '\r'
            || (c >= ' ' && c <= 0xD7FF) || (c >= 0xE000 && c <= 0xFFFD);

        protected override void Dispose(bool disposing)
        {
            // The decorator owns the inner reader and disposes it with itself.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Element names that are read as whole subtrees: TALLYMESSAGE plus the master and voucher element names.</summary>
    private static bool IsTargetNode(string localName) =>
        localName.Equals("TALLYMESSAGE", StringComparison.OrdinalIgnoreCase) ||
        localName.Equals("GROUP", StringComparison.OrdinalIgnoreCase) ||
        localName.Equals("STOCKGROUP", StringComparison.OrdinalIgnoreCase) ||
        localName.Equals("LEDGER", StringComparison.OrdinalIgnoreCase) ||
        localName.Equals("UNIT", StringComparison.OrdinalIgnoreCase) ||
        localName.Equals("STOCKITEM", StringComparison.OrdinalIgnoreCase) ||
        localName.Equals("VOUCHERTYPE", StringComparison.OrdinalIgnoreCase) ||
        localName.Equals("VOUCHER", StringComparison.OrdinalIgnoreCase);

    // ── Master field extraction ──────────────────────────────────

    private static string? MasterGuid(XElement el) =>
        TallyMasterGuids.Clean(Text(el, "GUID") ?? Attr(el, "GUID") ?? Text(el, "REMOTEID") ?? Attr(el, "REMOTEID"));

    /// <summary>
    /// An unnamed group gets a placeholder name rather than being dropped. Blank parent and
    /// reserved names become null, and non-blank ones are trimmed.
    /// </summary>
    private static ParsedTallyGroup ParseGroup(XElement el)
    {
        var name = Attr(el, "NAME") ?? Text(el, "NAME") ?? "(unnamed group)";
        var parent = Text(el, "PARENT");
        var reserved = Text(el, "RESERVEDNAME");
        return new ParsedTallyGroup(name.Trim(), NullIfBlank(parent), NullIfBlank(reserved), MasterGuid(el));
    }

    private static ParsedTallyStockItemGroup ParseStockGroup(XElement el)
    {
        // Same placeholder-and-trim handling as groups, without a reserved name.
        var name = Attr(el, "NAME") ?? Text(el, "NAME") ?? "(unnamed stock group)";
        var parent = Text(el, "PARENT");
        return new ParsedTallyStockItemGroup(name.Trim(), NullIfBlank(parent), MasterGuid(el));
    }

    private static ParsedTallyLedger ParseLedger(XElement el)
    {
        var name = Attr(el, "NAME") ?? Text(el, "NAME") ?? "(unnamed ledger)";
        var parent = Text(el, "PARENT");
        var opening = ParseDecimal(Text(el, "OPENINGBALANCE"));
        // The opening balance is split into a magnitude and a negative flag. For example, -2500.00
        // gives 2500.00 with openNeg true, and a missing balance gives 0 and false.
        bool openNeg = (opening ?? 0) < 0;
        var openAbs = opening is null ? (decimal?)null : Math.Abs(opening.Value);
        // Master closing balance — negative for credit balances.
        var closing = ParseDecimal(Text(el, "CLOSINGBALANCE"));
        // Unlike opening, the closing balance stays null when absent, so a missing closing balance
        // remains distinct from zero.
        var closingAbs = closing is null ? (decimal?)null : Math.Abs(closing.Value);
        bool closeNeg = closing is not null && closing.Value < 0;

        // GST / contact details are nested inside LEDGSTREGDETAILS.LIST and LEDMAILINGDETAILS.LIST;
        // the flat names stay as a second source for other export shapes. A ledger ALTER
        // appends fresh detail blocks, so the last block holds the stored values.
        var gstReg = LastChild(el, "LEDGSTREGDETAILS.LIST");
        var mailing = LastChild(el, "LEDMAILINGDETAILS.LIST");
        // GSTIN prefers the nested registration block, but the registration type prefers the flat
        // field. State tries the mailing block, then the registration block, then the two flat
        // names.
        var gstin = NullIfBlank(Text(gstReg, "GSTIN")) ?? NullIfBlank(Text(el, "PARTYGSTIN")) ?? NullIfBlank(Text(el, "GSTIN"));
        var gstType = NullIfBlank(Text(el, "GSTREGISTRATIONTYPE")) ?? NullIfBlank(Text(gstReg, "GSTREGISTRATIONTYPE"));
        var state = NullIfBlank(Text(mailing, "STATE")) ?? NullIfBlank(Text(gstReg, "STATE"))
            ?? NullIfBlank(Text(el, "LEDSTATENAME")) ?? NullIfBlank(Text(el, "STATENAME"));
        var pincode = NullIfBlank(Text(mailing, "PINCODE")) ?? NullIfBlank(Text(el, "PINCODE"));
        // Address lines come from the first ADDRESS.LIST in the last mailing block, or from the
        // ledger's own ADDRESS.LIST when that block has none. ChildEls returns an empty sequence
        // for null, so a ledger with neither yields no lines.
        var addrLines = ChildEls(ChildEls(mailing, "ADDRESS.LIST").FirstOrDefault() ?? ChildEls(el, "ADDRESS.LIST").FirstOrDefault(), "ADDRESS")
            .Select(a => a.Value?.Trim()).Where(s => !string.IsNullOrWhiteSpace(s));
        // Joining no lines gives an empty string, which NullIfBlank below turns into null. Two
        // lines 'Line A' and 'Line B' give 'Line A, Line B'.
        string? address = string.Join(", ", addrLines ?? Enumerable.Empty<string>());

        // Phone falls back to LEDGERMOBILE only when LEDGERPHONE is absent; a present but blank
        // phone element gives null. Aliases are capped at 200 characters.
        return new ParsedTallyLedger(
            name.Trim(),
            NullIfBlank(parent),
            Math.Abs(openAbs ?? 0m),
            openNeg,
            gstin, gstType, state, pincode, NullIfBlank(address),
            NullIfBlank(Text(el, "EMAIL")),
            NullIfBlank(Text(el, "LEDGERPHONE") ?? Text(el, "LEDGERMOBILE")),
            NullIfBlank(Text(el, "INCOMETAXNUMBER") ?? Text(el, "PAN")),
            closingAbs, closeNeg, MasterGuid(el),
            Truncate(JoinAliases(MasterAliases(el, name)), 200));
    }

    /// <summary>Alias names of a master (NAME.LIST, also under LANGUAGENAME.LIST), without the master's own name and without duplicates.</summary>
    internal static List<string> MasterAliases(XElement el, string name)
    {
        // Name lists under LANGUAGENAME.LIST come first, then direct NAME.LIST children, and
        // aliases keep that order.
        var nameLists = ChildEls(el, "LANGUAGENAME.LIST").SelectMany(l => ChildEls(l, "NAME.LIST")).Concat(ChildEls(el, "NAME.LIST"));
        // Seeding the set with the master's own name drops it wherever it appears in the lists.
        // Comparison ignores case, so 'CASH' is dropped for a master named 'Cash', and a second
        // 'Petty' after 'petty' is dropped too.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { name.Trim() };
        var aliases = new List<string>();
        foreach (var alias in nameLists.SelectMany(l => ChildEls(l, "NAME")).Select(n => n.Value?.Trim()))
        {
            if (!string.IsNullOrWhiteSpace(alias) && seen.Add(alias)) aliases.Add(alias);
        }
        return aliases;
    }

    /// <summary>
    /// A ';' inside an alias becomes ',', so ';' remains purely a separator, which Truncate relies
    /// on. An empty list gives null rather than an empty string.
    /// </summary>
    private static string? JoinAliases(IReadOnlyList<string> aliases) => aliases.Count == 0 ? null : string.Join(';', aliases.Select(a => a.Replace(";", ",")));

    /// <summary>
    /// Example: 'Alpha;Beta;Gamma' with max 8 cuts to 'Alpha;Be', then backs up to the last ';',
    /// giving 'Alpha'. When the cut has no ';' after its first character, the hard cut is kept.
    /// </summary>
    private static string? Truncate(string? text, int max)
    {
        if (text is null || text.Length <= max) return text;
        string cut = text[..max];
        int safe = cut.LastIndexOf(';');
        return safe > 0 ? cut[..safe] : cut;
    }

    private static ParsedTallyUnit ParseUnit(XElement el)
    {
        // Decimal places default to 0 when absent or not an integer. The formal name defaults to
        // the symbol.
        var name = Attr(el, "NAME") ?? Text(el, "NAME") ?? "(unnamed unit)";            // symbol (NOS)
        var original = Text(el, "ORIGINALNAME") ?? name;                                  // formal (Nos)
        var decimals = ParseInt(Text(el, "DECIMALPLACES")) ?? 0;
        return new ParsedTallyUnit(name.Trim(), original.Trim(), decimals);
    }

    private static ParsedTallyStockItem ParseStockItem(XElement el)
    {
        var name = Attr(el, "NAME") ?? Text(el, "NAME") ?? "(unnamed item)";
        var unit = Text(el, "BASEUNITS");
        var parent = NullIfBlank(Text(el, "PARENT"));
        // Only the quantity part of the opening balance is used. A negative opening such as '-5
        // Nos' keeps its sign in openingQty and also sets the negative flag passed below as qty <
        // 0.
        var qty = ParseQtyWithUnit(Text(el, "OPENINGBALANCE")).Qty;
        var openingQty = qty;
        // OPENINGRATE is read as a rate per unit, so '340/ 100 MTS' gives 3.4. A missing rate
        // becomes 0 in the result.
        var rate = ParseRatePerUnit(Text(el, "OPENINGRATE"));
        // HSN is nested inside HSNDETAILS.LIST; the flat names are older export shapes.
        var hsn = NullIfBlank(Text(LastChild(el, "HSNDETAILS.LIST"), "HSNCODE")) ?? NullIfBlank(Text(el, "GSTHSNCODE")) ?? NullIfBlank(Text(el, "HSNCODE"));
        // The structured IGST rate from GSTDETAILS.LIST wins. The flat GSTRATE, RATEOFVAT and
        // IGSTRATE fields are tried, in that order, only when it gives null.
        var gst = ExtractGstRatePercent(el) ?? ParseDecimal(Text(el, "GSTRATE") ?? Text(el, "RATEOFVAT") ?? Text(el, "IGSTRATE"));
        var boms = ParseBoms(el);
        var aliases = MasterAliases(el, name);
        // Part number: PARTNO, then PARTNUMBER, then the first PARTNO.LIST entry with a non-blank
        // PARTNO child or, failing that, non-blank text of its own.
        var partNo = NullIfBlank(Text(el, "PARTNO"))
            ?? NullIfBlank(Text(el, "PARTNUMBER"))
            ?? ChildEls(el, "PARTNO.LIST").Select(p => NullIfBlank(Text(p, "PARTNO")) ?? NullIfBlank(p.Value)).FirstOrDefault(p => p is not null);
        var desc = NullIfBlank(Text(el, "DESCRIPTION"));
        // The last MRPRATE anywhere in the item is the current MRP.
        var mrp = ParseRatePerUnit(el.Descendants().LastOrDefault(d => d.Name.LocalName.Equals("MRPRATE", StringComparison.OrdinalIgnoreCase))?.Value);
        // Stock item aliases allow 500 characters, against 200 for ledgers.
        string? aliasText = Truncate(JoinAliases(aliases), 500);
        // Column caps for part number and description.
        var aliasPart = partNo is { Length: > 50 } p ? p[..50] : partNo;
        var mrpPart = desc is { Length: > 1000 } d ? d[..1000] : desc;
        // An MRP of zero or less is passed as null.
        return new ParsedTallyStockItem(
            name.Trim(), NullIfBlank(unit), openingQty, rate ?? 0m, hsn, gst, qty < 0, parent, boms, MasterGuid(el),
            NullIfBlank(Text(el, "COSTINGMETHOD")), ParseStandardCosts(el),
            aliasText, aliasPart, mrpPart, mrp is > 0m ? mrp : null);
    }

    /// <summary>STANDARDCOSTLIST.LIST rows (date + rate) formatted as the standard cost history text.</summary>
    private static string ParseStandardCosts(XElement stockItem)
    {
        // Rows missing a parseable date or rate, or with a negative rate, are dropped. The
        // remaining rows go to FormatStandardRates in export order.
        var rows = new List<Reports.Common.StandardRate>();
        foreach (var sc in ChildEls(stockItem, "STANDARDCOSTLIST.LIST"))
        {
            var d = ParseTallyDate(Text(sc, "DATE"));
            var rate = ParseRatePerUnit(Text(sc, "RATE"));
            if (d is not null && rate is not null && rate >= 0)
                rows.Add(new Reports.Common.StandardRate(d.Value, rate.Value));
        }
        return Reports.Common.StockCostingMethodInfo.FormatStandardRates(rows);
    }

    /// <summary>Bill-of-material blocks → BOM rows with their nested components.</summary>
    private static IReadOnlyList<ParsedTallyBom> ParseBoms(XElement stockItemEl)
    {
        var boms = new List<ParsedTallyBom>();
        // Several wrapper names are accepted for the bill and for its component lines.
        foreach (var multi in ChildEls(stockItemEl, "MULTICOMPONENTLIST.LIST", "MULTICOMPONENTLIST", "BOMDETAILS.LIST", "BOMDETAILS", "BOM.LIST", "BOM"))
        {
            // COMPONENTNAME on the bill block is taken as the BOM's name. With none of the three
            // names, the bill is called 'Standard BOM'.
            var bomName = Text(multi, "COMPONENTNAME") ?? Text(multi, "NAME") ?? Text(multi, "BOMNAME") ?? "Standard BOM";
            var qty = ParseQtyWithUnit(Text(multi, "COMPONENTBASICQTY") ?? Text(multi, "BASICQTY") ?? Text(multi, "OUTPUTQTY") ?? Text(multi, "QTY")).Qty;
            // A missing, zero or negative output quantity becomes 1, so a kept bill always has a
            // positive batch size.
            if (qty <= 0) qty = 1;
            var components = new List<ParsedTallyBomComponent>();
            foreach (var item in ChildEls(multi,
                "ITEMCOMPONENTLIST.LIST",
                "COMPONENTITEM.LIST",
                "ITEMCOMPONENTLIST",
                "COMPONENTITEM",
                "MULTICOMPONENTITEM.LIST",
                "MULTICOMPONENTITEM",
                "COMPONENTS.LIST",
                "COMPONENTS",
                "ITEMLIST.LIST",
                "ITEMLIST"))
            {
                var componentName = Text(item, "STOCKITEMNAME") ?? Text(item, "ITEMNAME") ?? Text(item, "PRODUCTNAME")
                    ?? Text(item, "BASICSTOCKITEMNAME") ?? Text(item, "NAME");
                // Lines with no readable item name are skipped rather than added with a
                // placeholder.
                if (string.IsNullOrWhiteSpace(componentName)) continue;
                var (cQty, cUnit) = ParseQtyWithUnit(Text(item, "ACTUALQTY") ?? Text(item, "BILLEDQTY") ?? Text(item, "QTY") ?? Text(item, "BASICQTY") ?? Text(item, "QUANTITY"));
                // Component quantity follows the same rule: '0 Nos' or a missing quantity becomes
                // 1. A unit given with the quantity is kept.
                if (cQty <= 0) cQty = 1;
                components.Add(new ParsedTallyBomComponent(componentName.Trim(), cQty, cUnit));
            }
            // A bill without components is not kept.
            if (components.Count > 0)
                boms.Add(new ParsedTallyBom(bomName.Trim(), qty, components));
        }
        return boms;
    }

    /// <summary>
    /// IGST rate from the last GSTDETAILS.LIST: the STATEWISEDETAILS.LIST whose state name
    /// contains "Any" (else the first one), then its RATEDETAILS.LIST with duty head IGST.
    /// </summary>
    private static decimal? ExtractGstRatePercent(XElement stockItem)
    {
        var gstDetails = LastChild(stockItem, "GSTDETAILS.LIST");
        // No GSTDETAILS.LIST, no state block, no IGST rate row or an unparseable GSTRATE each give
        // null. That lets ParseStockItem fall back to the flat fields.
        if (gstDetails is null) return null;
        var stateDetails = ChildEls(gstDetails, "STATEWISEDETAILS.LIST").ToList();
        if (stateDetails.Count == 0) return null;
        List<XElement> allStates = [.. ChildEls(gstDetails, "STATEWISEDETAILS.LIST")];
        // Example: a state named 'Any' alongside a named state chooses 'Any'. With only named
        // states, the first one is used.
        List<XElement> states = [.. allStates.Where(s => (Text(s, "STATENAME") ?? "").Contains("Any", StringComparison.OrdinalIgnoreCase))];
        if (states.Count == 0) states.Add(allStates[0]);
        var ratesEl = ChildEls(states[0], "RATEDETAILS.LIST").FirstOrDefault(r => string.Equals(Text(r, "GSTRATEDUTYHEAD"), "IGST", StringComparison.OrdinalIgnoreCase));
        return ParseDecimal(Text(ratesEl, "GSTRATE"));
    }

    private static ParsedTallyVoucherType ParseVoucherType(XElement el)
    {
        var name = Attr(el, "NAME") ?? Text(el, "NAME") ?? "(unnamed voucher type)";
        // When PARENT is absent, the reserved name stands in as the parent, from child text or
        // attribute.
        var parent = Text(el, "PARENT") ?? Text(el, "RESERVEDNAME") ?? Attr(el, "RESERVEDNAME");
        var numberingMethod = Text(el, "NUMBERINGMETHOD") ?? Attr(el, "NUMBERINGMETHOD");
        // STARTINGNUMBER defaults to 1 when missing or not an integer.
        var startingNumber = ParseInt(Text(el, "STARTINGNUMBER") ?? Attr(el, "STARTINGNUMBER")) ?? 1;
        // A voucher type is inactive only for a case-insensitive 'No', so a missing flag means
        // active.
        bool isActive = !string.Equals(Text(el, "ISACTIVE") ?? Attr(el, "ISACTIVE"), "No", StringComparison.OrdinalIgnoreCase);
        var prefix = Text(el, "PREFIX");
        var suffix = Text(el, "SUFFIX");
        return new ParsedTallyVoucherType(name.Trim(), NullIfBlank(parent), NullIfBlank(numberingMethod), startingNumber, isActive, NullIfBlank(prefix), NullIfBlank(suffix));
    }

    // ── Voucher field extraction ─────────────────────────────────

    private static ParsedTallyVoucher ParseVoucher(XElement el)
    {
        // The type falls back to 'Journal'. The type name also drives manufacturing detection and,
        // for ordinary vouchers, inventory direction.
        var typeName = Text(el, "VOUCHERTYPENAME") ?? Attr(el, "VCHTYPE") ?? Text(el, "VCHTYPE") ?? "Journal";
        // A missing or unparseable date becomes BusinessClock.Today instead of failing the
        // voucher.
        var date = ParseTallyDate(Text(el, "DATE") ?? Attr(el, "DATE") ?? Text(el, "EFFECTIVEDATE") ?? Attr(el, "EFFECTIVEDATE")) ?? BranoRel.Application.Common.BusinessClock.Today;
        var voucherNumber = NullIfBlank(Text(el, "VOUCHERNUMBER") ?? Attr(el, "VOUCHERNUMBER"));
        var narration = NullIfBlank(Text(el, "NARRATION") ?? Attr(el, "NARRATION"));
        var reference = NullIfBlank(Text(el, "REFERENCE") ?? Attr(el, "REFERENCE") ?? Text(el, "REFERENCENUMBER") ?? Attr(el, "REFERENCENUMBER"));
        var partyLedgerName = NullIfBlank(Text(el, "PARTYLEDGERNAME") ?? Attr(el, "PARTYLEDGERNAME") ?? Text(el, "PARTYNAME") ?? Attr(el, "PARTYNAME"));

        // Any one of the five tests marks a manufacturing voucher. The last test is structural: an
        // INVENTORYENTRIESOUT or COMPONENTSENTRIES child counts whatever the type name.
        var isManufacturing = typeName.Contains("Manufacturing", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Mfg", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Text(el, "ISMANUFACTURINGVOUCHER"), "Yes", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Text(el, "EFFECTIVEFORM"), "Manufacturing Journal", StringComparison.OrdinalIgnoreCase)
            || ChildEls(el, "INVENTORYENTRIESOUT.LIST", "INVENTORYENTRIESOUT", "COMPONENTSENTRIES.LIST", "COMPONENTSENTRIES").Any();

        // A. Ledger lines by the deemed-positive flags; when they leave the voucher out of
        // balance, the sign-based reading is used instead if it balances better.
        var ledgers = BuildLedgerEntries(false);
        // Example: the flag reading gives debits 1000 and credits 800, an imbalance of 200. If the
        // sign reading gives 1000 and 1000, then 0 + 0.005 <= 200 and it replaces the flag
        // reading. A sign reading better by less than 0.005 is not taken.
        decimal imbalance = Imbalance(ledgers);
        if (imbalance >= 0.005m)
        {
            var signed = BuildLedgerEntries(true);
            if (Imbalance(signed) + 0.005m <= imbalance) ledgers = signed;
        }

        // B. Inventory lines (primary for Purchase/Sales items-mode; components for Manufacturing)
        var inventoryEntries = new List<ParsedTallyInventoryEntry>();

        if (isManufacturing)
        {
            // The first non-empty group of inventory lists holds the lines.
            var inLines = Array.Empty<XElement>();
            // The groups are tried in order, and only the first group with any child is used. A
            // voucher carrying both ALLINVENTORYENTRIES.LIST and INVENTORYENTRIESOUT.LIST lines
            // reads only the former.
            foreach (var names in new[] { new[] { "ALLINVENTORYENTRIES.LIST", "ALLINVENTORYENTRIES" }, new[] { "INVENTORYENTRIESOUT.LIST", "INVENTORYENTRIESOUT", "INVENTORYENTRIESIN.LIST", "INVENTORYENTRIESIN" }, new[] { "COMPONENTSENTRIES.LIST", "COMPONENTSENTRIES" }, new[] { "MANUFACTURINGITEM.LIST", "MANUFACTURINGITEM" }, new[] { "INVENTORYENTRIES.LIST", "INVENTORYENTRIES" } })
            {
                var found = ChildEls(el, names).ToList();
                if (found.Count > 0) { inLines = [.. found]; break; }
            }
            var outputs = new List<ParsedTallyInventoryEntry>();
            var inputs = new List<ParsedTallyInventoryEntry>();
            var seenManufacturingRows = new HashSet<string>();
            foreach (var ie in inLines)
            {
                var itemName = Text(ie, "STOCKITEMNAME") ?? Text(ie, "ITEMNAME") ?? Text(ie, "PRODUCTNAME") ?? Text(ie, "BASICSTOCKITEMNAME") ?? "(unknown item)";
                // A line without any item name tag gets the placeholder and is then skipped here.
                if (string.IsNullOrWhiteSpace(itemName) || itemName == "(unknown item)") continue;
                // Quantity is made non-negative. Direction comes from the flags and tags below,
                // not from the quantity's sign.
                decimal qty = Math.Abs(ParseQtyWithUnit(Text(ie, "ACTUALQTY") ?? Text(ie, "BILLEDQTY") ?? Text(ie, "QTY") ?? Text(ie, "QUANTITY")).Qty);
                decimal rate = ParseRatePerUnit(Text(ie, "RATE") ?? Text(ie, "BASICRATE")) ?? 0m;
                decimal amt = ParseDecimal(Text(ie, "AMOUNT")) ?? 0m;
                decimal absAmt = Math.Abs(amt);
                // Missing values are derived from the others. Amount 500 with quantity 4 and no
                // rate gives rate 125.0000; rate 12.5 with quantity 3 and no amount gives amount
                // 37.50.
                if (rate <= 0 && absAmt > 0 && qty > 0) rate = Math.Round(absAmt / qty, 4, MidpointRounding.AwayFromZero);
                if (absAmt <= 0 && rate > 0 && qty > 0) absAmt = Math.Round(qty * rate, 2, MidpointRounding.AwayFromZero);
                // The tag-name tests are used only when neither ISDEEMEDPOSITIVE nor ISOUTWARD
                // says Yes or No. The OUT/COMPONENT test runs before the IN test, so a name
                // matching both counts as outward.
                bool isInTag = ie.Name.LocalName.Contains("IN", StringComparison.OrdinalIgnoreCase) && !ie.Name.LocalName.Contains("ALLINVENTORY", StringComparison.OrdinalIgnoreCase);
                bool isOutTag = ie.Name.LocalName.Contains("OUT", StringComparison.OrdinalIgnoreCase) || ie.Name.LocalName.Contains("COMPONENT", StringComparison.OrdinalIgnoreCase);
                bool isInward;
                // Inward rows are the produced outputs and outward rows the consumed inputs. With
                // no flag and no deciding tag, a negative AMOUNT means inward.
                if (string.Equals(Text(ie, "ISDEEMEDPOSITIVE"), "Yes", StringComparison.OrdinalIgnoreCase)) isInward = true;
                else if (string.Equals(Text(ie, "ISDEEMEDPOSITIVE"), "No", StringComparison.OrdinalIgnoreCase)) isInward = false;
                else if (string.Equals(Text(ie, "ISOUTWARD"), "No", StringComparison.OrdinalIgnoreCase)) isInward = true;
                else if (string.Equals(Text(ie, "ISOUTWARD"), "Yes", StringComparison.OrdinalIgnoreCase)) isInward = false;
                else if (isOutTag) isInward = false;
                else if (isInTag) isInward = true;
                else isInward = amt < 0;
                // Rows equal in name (ignoring case), quantity, rate, amount and direction are
                // kept once, so a line listed twice is not doubled.
                string key = string.Join('|', itemName.Trim().ToLowerInvariant(), qty, rate, absAmt, isInward);
                if (!seenManufacturingRows.Add(key)) continue;
                var row = new ParsedTallyInventoryEntry(itemName.Trim(), qty, rate, absAmt, isInward);
                if (isInward) outputs.Add(row); else inputs.Add(row);
            }
            // A component that is also a produced item is not counted as consumed.
            var inwardNames = new HashSet<string>(outputs.Select(e => e.StockItemName), StringComparer.OrdinalIgnoreCase);
            // Once duplicates are removed, the consumed value is the sum of the remaining
            // components. Outputs with no amount share that value equally, and each rate is its
            // share divided by its quantity. For example, inputs worth 900 and a single output of
            // 3 give rate 300.
            inputs = [.. inputs.Where(e => !inwardNames.Contains(e.StockItemName))];
            // inputValue uses amounts after derivation, so an input given only as quantity and
            // rate still contributes.
            decimal inputValue = inputs.Sum(e => e.Amount);
            int unvaluedOutputs = outputs.Count(o => o.Amount <= 0);
            decimal outputShare = unvaluedOutputs > 0 ? inputValue / unvaluedOutputs : 0m;
            // Example: inputs worth 1000 and two outputs without amount, of quantities 2 and 5,
            // give each output 500, with rates 250 and 100.
            for (int oi = 0; oi < outputs.Count; oi++)
            {
                var op = outputs[oi];
                // An output that already has an amount keeps it. Nothing is filled in when the
                // inputs total 0.
                if (op.Amount <= 0 && inputValue > 0)
                {
                    // An output with zero quantity gets rate 0 but still receives its share as its
                    // amount.
                    decimal newRate = op.Quantity > 0 ? Math.Round(outputShare / op.Quantity, 4, MidpointRounding.AwayFromZero) : 0m;
                    // Each output without an amount receives an equal share of the input value,
                    // so the input value is counted only once across them.
                    outputs[oi] = new ParsedTallyInventoryEntry(op.StockItemName, op.Quantity, newRate, Math.Round(outputShare, 2, MidpointRounding.AwayFromZero), true);
                }
            }
            // Outputs are listed before inputs, whatever their order in the export.
            inventoryEntries.AddRange(outputs);
            inventoryEntries.AddRange(inputs);
        }
        else
        {
            // All inventory list names are gathered in one pass in document order. Distinct keeps
            // each element once.
            var itemsZones = ChildEls(el,
                    "ALLINVENTORYENTRIES.LIST",
                    "ALLINVENTORYENTRIES",
                    "INVENTORYENTRIES.LIST",
                    "INVENTORYENTRIES",
                    "INVENTORYENTRIESIN.LIST",
                    "INVENTORYENTRIESIN",
                    "INVENTORYENTRIESOUT.LIST",
                    "INVENTORYENTRIESOUT")
                .Distinct();
            // Lines with neither a positive amount nor a positive quantity, or with no item name,
            // are dropped. For example, a line with quantity 0 and amount 0 adds nothing.
            var items = itemsZones
                .Select(ParseInventoryLine)
                .Where(e => (e.Amount > 0 || e.Quantity > 0) && e.StockItemName != "(unknown item)");
            inventoryEntries.AddRange(items);
        }

        // E-invoice details.
        string? irn = NullIfBlank(Text(el, "IRN"));
        string? irnAck = NullIfBlank(Text(el, "IRNACKNO"));
        var irnAckDate = ParseTallyDate(Text(el, "IRNACKDATE"));
        string? irnQr = NullIfBlank(Text(el, "IRNQRCODE"));
        // The external id is the first present of GUID, REMOTEID, VCHKEY and MASTERID, each tried
        // as child then attribute. A present but blank earlier choice gives null rather than
        // moving on to the next.
        string? remoteId = NullIfBlank(Text(el, "GUID") ?? Attr(el, "GUID")
            ?? Text(el, "REMOTEID") ?? Attr(el, "REMOTEID")
            ?? Text(el, "VCHKEY") ?? Attr(el, "VCHKEY")
            ?? Text(el, "MASTERID") ?? Attr(el, "MASTERID"));
        // Cancelled and optional are true only for 'Yes' in any case; a missing flag means false.
        bool isCancelled = string.Equals(Text(el, "ISCANCELLED") ?? Attr(el, "ISCANCELLED"), "Yes", StringComparison.OrdinalIgnoreCase);
        bool isOptional = string.Equals(Text(el, "ISOPTIONAL") ?? Attr(el, "ISOPTIONAL"), "Yes", StringComparison.OrdinalIgnoreCase);

        return new ParsedTallyVoucher(typeName.Trim(), date, voucherNumber, narration, reference, partyLedgerName, ledgers, inventoryEntries, irn, irnAck, irnAckDate, irnQr, isManufacturing, remoteId, isCancelled, isOptional);

        // Example: entries Dr 1180, Cr 1000 and Cr 180 give |1180 - 1180| = 0.
        static decimal Imbalance(List<ParsedTallyLedgerEntry> entries) =>
            Math.Abs(entries.Where(e => e.IsDebit).Sum(e => e.Amount) - entries.Where(e => !e.IsDebit).Sum(e => e.Amount));

        // Ledger lines of the voucher; accounting allocations under inventory lines are added
        // for ledgers not already present when the direct lines do not form a plausible set.
        List<ParsedTallyLedgerEntry> BuildLedgerEntries(bool signRule)
        {
            // Source order is ALLLEDGERENTRIES, else LEDGERENTRIES, else the allocation-style
            // lists. A later group is read only when every earlier one is empty.
            var allEntries = ChildEls(el, "ALLLEDGERENTRIES.LIST", "ALLLEDGERENTRIES").ToList();
            var ledgerEntries = allEntries.Count > 0 ? allEntries : ChildEls(el, "LEDGERENTRIES.LIST", "LEDGERENTRIES").ToList();
            if (ledgerEntries.Count == 0) ledgerEntries = ChildEls(el,
                "COSTTRACKINGALLOCATIONS.LIST", "EXPENSEALLOCATIONS.LIST", "TYPEOFADDITIONALCOST.LIST", "UOMCOMPONENTENTRIES.LIST", "UOMCOMPONENTENTRIES").ToList();
            // Zero amounts are dropped before the balance test, so empty lines neither count
            // toward the two-line minimum nor add to either side.
            var direct = ledgerEntries.Select(le => ToLedgerEntry(le, signRule)).Where(e => e.Amount > 0m).ToList();
            var allocations = ChildEls(el, "ALLINVENTORYENTRIES.LIST", "ALLINVENTORYENTRIES", "INVENTORYENTRIESIN.LIST", "INVENTORYENTRIESIN", "INVENTORYENTRIESOUT.LIST", "INVENTORYENTRIESOUT")
                .SelectMany(ie => ChildEls(ie, "ACCOUNTINGALLOCATIONS.LIST", "ACCOUNTINGALLOCATIONS"))
                .Select(le => ToLedgerEntry(le, signRule)).Where(e => e.Amount > 0m).ToList();
            decimal debits = direct.Where(e => e.IsDebit).Sum(e => e.Amount);
            decimal credits = direct.Where(e => !e.IsDebit).Sum(e => e.Amount);
            decimal gap = Math.Abs(debits - credits);
            // The direct lines are accepted as they stand when there are at least two, both sides
            // are present and they balance within 25.00. For example, Dr 1180 and Cr 1170 pass
            // with a gap of 10.
            if (direct.Count >= 2 && debits > 0m && credits > 0m && gap <= 25.00m) return direct;
            // With no allocations to add, the direct lines are returned even when they fail that
            // test.
            if (allocations.Count == 0) return direct;
            var merged = new List<ParsedTallyLedgerEntry>(direct);
            foreach (var alloc in allocations)
            {
                // An allocation is added only when no direct line has the same ledger name
                // (ignoring case) on the same side. For example, direct 'Party Dr 1180' plus
                // allocation 'Sales Cr 1000' gives both lines.
                if (!direct.Any(t => string.Equals(t.LedgerName, alloc.LedgerName, StringComparison.OrdinalIgnoreCase) && t.IsDebit == alloc.IsDebit))
                    merged.Add(alloc);
            }
            return merged.Where(e => e.Amount > 0m).ToList();
        }

        ParsedTallyInventoryEntry ParseInventoryLine(XElement ie)
        {
            // Unlike the manufacturing path, this path does not consult BASICSTOCKITEMNAME.
            var itemName = Text(ie, "STOCKITEMNAME") ?? Text(ie, "ITEMNAME") ?? Text(ie, "PRODUCTNAME") ?? "(unknown item)";
            decimal qty = Math.Abs(ParseQtyWithUnit(Text(ie, "ACTUALQTY") ?? Text(ie, "BILLEDQTY") ?? Text(ie, "QTY") ?? Text(ie, "QUANTITY")).Qty);
            decimal rate = ParseRatePerUnit(Text(ie, "RATE") ?? Text(ie, "BASICRATE")) ?? 0m;
            decimal amt = ParseDecimal(Text(ie, "AMOUNT")) ?? 0m;
            decimal absAmt = Math.Abs(amt);
            if (rate <= 0 && absAmt > 0 && qty > 0) rate = Math.Round(absAmt / qty, 4, MidpointRounding.AwayFromZero);
            if (absAmt <= 0 && rate > 0 && qty > 0) absAmt = Math.Round(qty * rate, 2, MidpointRounding.AwayFromZero);
            // The element name decides first (ENTRIESIN, then OUT), then the flags, then the
            // voucher type name, and finally the amount's sign. Purchase-like type names are
            // tested before Sales-like ones.
            bool isInTag = ie.Name.LocalName.Contains("ENTRIESIN", StringComparison.OrdinalIgnoreCase);
            bool isOutTag = ie.Name.LocalName.Contains("OUT", StringComparison.OrdinalIgnoreCase);
            bool isInward;
            // Example: an INVENTORYENTRIES.LIST line with no flags is outward in a 'Sales'
            // voucher. The same line in a 'Stock Journal' voucher with amount -200 is inward.
            if (isInTag) isInward = true;
            else if (isOutTag) isInward = false;
            else if (string.Equals(Text(ie, "ISDEEMEDPOSITIVE"), "Yes", StringComparison.OrdinalIgnoreCase)) isInward = true;
            else if (string.Equals(Text(ie, "ISDEEMEDPOSITIVE"), "No", StringComparison.OrdinalIgnoreCase)) isInward = false;
            else if (string.Equals(Text(ie, "ISOUTWARD"), "Yes", StringComparison.OrdinalIgnoreCase)) isInward = false;
            else if (string.Equals(Text(ie, "ISOUTWARD"), "No", StringComparison.OrdinalIgnoreCase)) isInward = true;
            else if (typeName.Contains("Purchase", StringComparison.OrdinalIgnoreCase) || typeName.Contains("Receipt Note", StringComparison.OrdinalIgnoreCase) || typeName.Contains("Rejection In", StringComparison.OrdinalIgnoreCase)) isInward = true;
            else if (typeName.Contains("Sales", StringComparison.OrdinalIgnoreCase) || typeName.Contains("Delivery Note", StringComparison.OrdinalIgnoreCase) || typeName.Contains("Rejection Out", StringComparison.OrdinalIgnoreCase) || typeName.Contains("POS", StringComparison.OrdinalIgnoreCase)) isInward = false;
            else isInward = amt < 0;
            return new ParsedTallyInventoryEntry(itemName.Trim(), qty, rate, absAmt, isInward);
        }
    }

    /// <summary>
    /// A negative AMOUNT means debit in both readings. They differ only when ISDEEMEDPOSITIVE is
    /// 'Yes': the flag rule then forces debit, while under the sign rule a positive amount still
    /// means credit.
    /// </summary>
    private static ParsedTallyLedgerEntry ToLedgerEntry(XElement le, bool signRule = false)
    {
        var name = Text(le, "LEDGERNAME") ?? "(unknown ledger)";
        var rawAmount = ParseDecimal(Text(le, "AMOUNT")) ?? 0m;
        var deemed = Text(le, "ISDEEMEDPOSITIVE");

        bool isDebit;
        // Sign rule: the signed amount decides; otherwise the deemed-positive flag does.
        if (signRule && rawAmount != 0m) isDebit = rawAmount < 0;
        else if (string.Equals(deemed, "Yes", StringComparison.OrdinalIgnoreCase)) isDebit = true;
        else if (string.Equals(deemed, "No", StringComparison.OrdinalIgnoreCase)) isDebit = rawAmount < 0;
        else isDebit = rawAmount < 0;

        // The stored amount is always the magnitude, and the side lives only in isDebit. For
        // example, AMOUNT -1180.00 with no flag gives a debit of 1180.00.
        decimal amount = Math.Abs(rawAmount);

        // Optional bill allocations nested under the ledger line.
        var billRefs = ChildEls(le, "BILLALLOCATIONS.LIST", "BILLALLOCATIONS")
            .Select(ba =>
            {
                // A bill without NAME gets an empty reference, and one without BILLTYPE is treated
                // as 'New Ref'. Allocations whose amount is zero are dropped below.
                var refName = Text(ba, "NAME") ?? string.Empty;
                var billType = Text(ba, "BILLTYPE") ?? "New Ref";
                var alloc = Math.Abs(ParseDecimal(Text(ba, "AMOUNT")) ?? 0m);
                var dueDate = ParseTallyDate(Text(ba, "DUEDATE"));
                return new ParsedTallyBillAllocation(refName.Trim(), billType.Trim(), alloc, dueDate);
            })
            .Where(ba => ba.Amount > 0m)
            .ToList();

        return new ParsedTallyLedgerEntry(name.Trim(), isDebit, amount, billRefs);
    }

    /// <summary>Direct child elements matching any of the names.</summary>
    private static IEnumerable<XElement> ChildEls(XElement? el, params string[] names)
    {
        // A null parent yields an empty sequence, so calls can chain through a missing block
        // without null checks.
        if (el is null) return [];
        return el.Elements().Where(e => names.Any(n => e.Name.LocalName.Equals(n, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Attribute value by local name (export modes that output fields as attributes).</summary>
    private static string? Attr(XElement? el, string name) =>
        el?.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Returns the first matching child's Value, which joins all text beneath it. An empty element
    /// gives an empty string, not null, so '??' chains stop at a present but empty child.
    /// </summary>
    private static string? Text(XElement? el, string childName)
    {
        if (el is null) return null;
        var child = el.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(childName, StringComparison.OrdinalIgnoreCase));
        return child?.Value;
    }

    /// <summary>Last direct child matching name — ALTER mode appends fresh *.DETAILS.LIST blocks after the stored ones.</summary>
    private static XElement? LastChild(XElement? el, string childName)
    {
        // A null parent or no match gives null, which Text and ChildEls accept in turn.
        if (el is null) return null;
        return el.Elements().LastOrDefault(e => e.Name.LocalName.Equals(childName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The kept value is trimmed, so '  Cash ' comes back as 'Cash' and '   ' as null.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static decimal? ParseDecimal(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string cleaned = raw.Trim();
        // NumberStyles.Number with the invariant culture accepts '1,180.00' and '-250'. Text with
        // other words or symbols fails and goes to the '=' parse below.
        if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return d;
        // Foreign-currency amounts: the number after the last '=' is the base amount.
        return ParseForexBaseAmount(cleaned);
    }

    /// <summary>Currency-print base amount: the first number after the last '='.</summary>
    private static decimal? ParseForexBaseAmount(string text)
    {
        // Example: '100.00 @ 83.00 = 8,300.00' takes the text after the last '=', matches
        // '8,300.00' and returns 8300.00. Text without '=', or ending in '=', gives null.
        int eq = text.LastIndexOf('=');
        if (eq < 0 || eq == text.Length - 1) return null;
        // The pattern allows spaces between '-' and the digits. Spaces and commas are removed
        // before parsing, so '= - 1,500' gives -1500.
        var m = System.Text.RegularExpressions.Regex.Match(text[(eq + 1)..], @"-?\s*\d[\d,]*(\.\d+)?");
        return m.Success && decimal.TryParse(m.Value.Replace(" ", "").Replace(",", ""), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Absent or non-integer text gives null, and each caller chooses its own default.
    /// </summary>
    private static int? ParseInt(string? raw) => int.TryParse(raw?.Trim(), out var i) ? i : null;

    /// <summary>Tally dates: YYYYMMDD (common) or YYYY-MM-DD.</summary>
    private static DateOnly? ParseTallyDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string s = raw.Trim();
        // An eight-character value is read as a four-digit year, two-digit month and two-digit
        // day. An impossible combination such as month 13 makes the DateOnly constructor throw;
        // that becomes null, and the general parse is not tried.
        if (s.Length == 8 && int.TryParse(s[..4], out int y) && int.TryParse(s[4..6], out int m) && int.TryParse(s[6..8], out int d))
        {
            try { return new DateOnly(y, m, d); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
        // Any other length goes to the invariant-culture parser, which accepts the dashed
        // year-month-day form.
        return DateOnly.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    /// <summary>Quantity text "12.5 Nos" → (12.5, "Nos"); the unit is whatever follows the first space.</summary>
    private static (decimal Qty, string? Unit) ParseQtyWithUnit(string? raw)
    {
        // Blank input gives quantity 0 and no unit.
        if (string.IsNullOrWhiteSpace(raw)) return (0m, null);
        string cleaned = raw.Trim();
        int sep = cleaned.IndexOf(' ');
        // With no space, the whole text is the number, so '7' gives (7, null), while '-5 Nos'
        // gives (-5, 'Nos').
        if (sep <= 0)
        {
            decimal q = ParseCompoundQty(cleaned);
            return (q, null);
        }
        string numPart = cleaned[..sep];
        // The unit is everything after the first space, trimmed, so any further words stay in the
        // unit text.
        string unit = cleaned[(sep + 1)..].Trim();
        return (ParseCompoundQty(numPart), NullIfBlank(unit));
    }

    /// <summary>The number of a quantity token; for a token like "10-2" the part before the inner '-' is used. Unparseable stays 0.</summary>
    private static decimal ParseCompoundQty(string numPart)
    {
        // Example: '10-2' fails as a decimal and has no '='. The search for '-' from index 1 finds
        // it at 2 and returns 10. Starting at 1 keeps a leading minus, so '-3-1' gives -3.
        if (ParseDecimal(numPart) is { } whole) return whole;
        int minus = numPart.IndexOf('-', 1);
        if (minus > 0 && ParseDecimal(numPart[..minus]) is { } head) return head;
        return 0m;
    }

    /// <summary>Rate per unit from a Tally rate line ("340/ 100 MTS" → 3.4, "100/Nos" → 100).
    /// Falls back to the whole-text number.</summary>
    private static decimal? ParseRatePerUnit(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string cleaned = raw.Trim();
        int slash = cleaned.IndexOf('/');
        // A '/' at index 0, or none at all, sends the whole text to ParseDecimal.
        if (slash <= 0) return ParseDecimal(cleaned);
        decimal? left = ParseDecimal(cleaned[..slash].Trim());
        // An unparseable number before the '/' gives null, even when the divisor is readable.
        if (left is null) return null;
        string right = cleaned[(slash + 1)..].Trim();
        int spaceAfterRate = right.IndexOf(' ');
        // Only the first word after '/' is tried as a divisor. '1,200/ 2 Box' divides by 2 to give
        // 600, while a word, zero or negative divisor leaves the left value undivided.
        string divisorText = spaceAfterRate > 0 ? right[..spaceAfterRate] : right;
        return decimal.TryParse(divisorText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal divisor) && divisor > 0m
            ? left.Value / divisor
            : left;
    }
}
