/*
 * Turns JSON report results into tabulated reports: stock-group profitability, stock ageing, group
 * and category movement, group and category summaries, item lists, stock valuation history, price
 * lists, GST and HSN summaries, and stock held at other branches. Each report method reads fields
 * from its JsonElement and declares its columns first. It then adds detail, group and total rows
 * whose cells must follow that column order, and wraps the finished table or tables with summary
 * cards. Tree-shaped reports tie each child row to its group row through a string key passed as
 * the parent. StockRollup alone also needs layout context to build its group or category tree, and
 * it sums lines through RollUp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElraTro.Desktop.Core.Reports
{
    public static partial class ReportLayouts
    {
        private static TabulatedReport GroupProfitability(JsonElement r)
        {
            TB tb = new TB("Group Profitability")
                .Text("Item Group", 220)
                .Cnt("Items")
                .Qty("Qty Sold")
                .Amt("Sales Value")
                .Amt("COGS")
                .Amt("Gross Profit")
                .Pct("GP %");
            // Each line becomes one row whose seven cells follow the declared column order: name,
            // item count, quantity, sales, COGS, gross profit and GP %. A row is flagged as an
            // alert when its gross profit is negative.
            foreach (JsonElement l in J.A(r, "lines"))
                tb.Row([
                    J.S(l, "itemGroupName"), J.I(l, "itemCount"), J.D(l, "quantitySold"),
                    J.D(l, "salesValue"), J.D(l, "cogs"), J.D(l, "grossProfit"), J.D(l, "grossProfitPercent")
                ], ReportRowKind.Detail, alert: J.D(l, "grossProfit") < 0);
            // The Items and Qty Sold cells stay null. The money totals and the overall GP % are
            // read from the result's top-level fields rather than summed from the lines here.
            tb.Total(["Total", null, null, J.D(r, "totalSalesValue"), J.D(r, "totalCogs"), J.D(r, "totalGrossProfit"), J.D(r, "grossProfitPercent")]);
            return One(tb.Done(),
                Money("Sales Value", J.D(r, "totalSalesValue")),
                Money("Gross Profit", J.D(r, "totalGrossProfit")),
                Card("GP %", Fmt.Pct(J.D(r, "grossProfitPercent"))));
        }

        /// <summary>
        /// Each bucket label gets its own quantity + value column pair; a row's
        /// bucket is matched by its label, and a missing bucket shows as zero.
        /// </summary>
        private static TabulatedReport StockAgeing(JsonElement r)
        {
            // The bucket labels fix both the column layout and the order of each row's bucket
            // cells. Two labels add four columns after the four fixed ones, for eight in all.
            List<string> labels = J.Strings(r, "bucketLabels");
            TB b = new TB("Stock Ageing").Text("Item", 220).Text("Group").Qty("Total Qty").Amt("Total Value");
            foreach (string l in labels)
                b.Qty("Qty", l).Amt("Value", l);
            decimal total = 0;
            // Indexed in step with labels, so bucketTotal[i] accumulates the value for labels[i]
            // across all lines.
            var bucketTotal = new decimal[labels.Count];
            foreach (JsonElement l in J.A(r, "lines"))
            {
                total += J.D(l, "totalValue");
                var row = new List<object?> { J.S(l, "itemName"), J.S(l, "itemGroupName"), Fmt.Qty(J.D(l, "totalQuantity"), J.S(l, "unitSymbol")), J.D(l, "totalValue") };
                // The buckets are copied into a list once per line so that each label below can
                // search them.
                List<JsonElement> buckets = [.. J.A(l, "buckets")];
                for (int i = 0; i < labels.Count; i++)
                {
                    // FirstOrDefault on a JsonElement sequence yields default(JsonElement), whose
                    // ValueKind is Undefined, when no bucket carries the label. That is why the
                    // next line tests for Object before reading. When several buckets share a
                    // label, only the first is used.
                    JsonElement m = buckets.FirstOrDefault(x => J.S(x, "bucketLabel") == labels[i]);
                    // An unmatched label contributes 0 quantity and 0 value, so every row still
                    // gets exactly two cells per label.
                    decimal q = m.ValueKind == JsonValueKind.Object ? J.D(m, "quantity") : 0, v = m.ValueKind == JsonValueKind.Object ? J.D(m, "value") : 0;
                    bucketTotal[i] += v;
                    row.Add(q);
                    row.Add(v);
                }
                b.Row([.. row], ReportRowKind.Detail, meta: M.Item(l, "stockItemId", "itemName"));
            }
            // The grand total leaves the group and quantity cells empty, and its value is the sum
            // of each line's totalValue accumulated above.
            var totalRow = new List<object?> { "Grand Total", null, null, total };
            // Each bucket gets a null quantity cell and its summed value, matching the Qty/Value
            // pair declared for that label.
            foreach (decimal v in bucketTotal) { totalRow.Add(null); totalRow.Add(v); }
            b.Row([.. totalRow], ReportRowKind.Total);
            return One(b.Done("Stock on hand split by how long it has been lying (FIFO layers)."), Money("Stock Value", total));
        }

        /// <summary>
        /// One row per stock group with an Inward block (Quantity · Eff. Rate · Value)
        /// and an Outward block.
        /// </summary>
        private static TabulatedReport StockGroupMovement(JsonElement r)
        {
            var tb = new TB("Stock Group Movement")
                .Text("Particulars", 260)
                .Qty("Quantity", "Inward").Rate("Eff. Rate", "Inward").Amt("Value", "Inward")
                .Qty("Quantity", "Outward").Rate("Eff. Rate", "Outward").Amt("Value", "Outward");

            // Recursive emitter for one group line. It writes the group row keyed "cg:" plus the
            // group name, then recurses into child groups one indent deeper with that key as their
            // parent, then writes the group's own items beneath it.
            void Level(JsonElement l, int indent, string? parent)
            {
                // The inward quantity cell appears only when the inward quantity is positive. The
                // outward quantity cell is gated on the outward value instead.
                decimal iq = J.D(l, "inwardQuantity"), ov = J.D(l, "outwardValue");
                tb.Row([
                    J.S(l, "name"),
                    iq > 0 ? Fmt.Qty(iq, J.S(l, "unitSymbol")) : null, RateIfMoved(iq, J.D(l, "inwardEffRate")), J.D(l, "inwardValue"),
                    ov > 0 ? Fmt.Qty(J.D(l, "outwardQuantity"), J.S(l, "unitSymbol")) : null, RateIfMoved(J.D(l, "outwardQuantity"), J.D(l, "outwardEffRate")), ov
                ], ReportRowKind.Group, indent, key: "cg:" + J.S(l, "name"), parent: parent);

                // Child groups are emitted before the group's own items, so sub-groups appear
                // above the items listed directly under a group.
                foreach (JsonElement g in J.A(l, "children"))
                    Level(g, indent + 1, "cg:" + J.S(l, "name"));

                foreach (JsonElement i in J.A(l, "items"))
                {
                    decimal ciq = J.D(i, "inwardQuantity"), cov = J.D(i, "outwardValue");
                    tb.Row([
                        J.S(i, "itemName"),
                        ciq > 0 ? Fmt.Qty(ciq, J.S(i, "unitSymbol")) : null, RateIfMoved(ciq, J.D(i, "inwardEffRate")), J.D(i, "inwardValue"),
                        cov > 0 ? Fmt.Qty(J.D(i, "outwardQuantity"), J.S(i, "unitSymbol")) : null, RateIfMoved(J.D(i, "outwardQuantity"), J.D(i, "outwardEffRate")), cov
                    ], ReportRowKind.Detail, indent + 1, M.Item(i, "stockItemId", "itemName"), parent: "cg:" + J.S(l, "name"));
                }
            }

            // Top-level lines start at indent 0 with no parent key.
            foreach (JsonElement l in J.A(r, "lines")) Level(l, 0, null);

            // The grand-total quantities are formatted with the unit of the first top-level line.
            // When there are no lines the unit is null.
            string? unit = J.A(r, "lines").Select(l => J.S(l, "unitSymbol")).FirstOrDefault();
            tb.Total(["Grand Total",
                J.D(r, "totalInwardQty") > 0 ? Fmt.Qty(J.D(r, "totalInwardQty"), unit) : null, RateIfMoved(J.D(r, "totalInwardQty"), J.D(r, "totalInwardEffRate")), J.D(r, "totalInwardValue"),
                J.D(r, "totalOutwardQty") > 0 ? Fmt.Qty(J.D(r, "totalOutwardQty"), unit) : null, RateIfMoved(J.D(r, "totalOutwardQty"), J.D(r, "totalOutwardEffRate")), J.D(r, "totalOutwardValue")]);
            tb.Condensed();
            return One(tb.Done(), Money("Inward Value", J.D(r, "totalInwardValue")), Money("Outward Value", J.D(r, "totalOutwardValue")));
        }

        /// <summary>
        /// One row per stock category with its items beneath it. Mixed-unit
        /// categories leave their quantity and rate cells empty, and GP % is only
        /// shown where there is outward value.
        /// </summary>
        private static TabulatedReport ItemCategoryMovement(JsonElement r)
        {
            var tb = new TB("Stock Category Movement")
                .Text("Stock Category / Item", 260)
                .Qty("Quantity", "Opening").Amt("Value", "Opening")
                .Qty("Quantity", "Inward").Rate("Eff. Rate", "Inward").Amt("Value", "Inward")
                .Qty("Quantity", "Outward").Rate("Eff. Rate", "Outward").Amt("Value", "Outward")
                .Qty("Quantity", "Closing").Amt("Value", "Closing")
                .Amt("Gross Profit").Pct("GP %");
            foreach (JsonElement l in J.A(r, "lines"))
            {
                // Category rows are keyed by their id. Every line without a category id shares the
                // key "cat:none", and item rows use this key as their parent.
                string key = "cat:" + (J.G(l, "stockCategoryId")?.ToString() ?? "none");
                bool same = J.B(l, "sameUnit");
                string unit = J.S(l, "unitSymbol");
                // Summed quantities are shown only for categories whose items share one unit. For
                // mixed-unit categories the cell is null, because adding quantities across units
                // means nothing.
                object? fin(string k) { decimal v = J.D(l, k); return same ? Fmt.Qty(v, unit) : null; }
                // The rate cells follow the same same-unit rule. GP % is left empty when the
                // outward value is 0, since the percentage needs sales value to be meaningful.
                tb.Row([
                    $"{J.S(l, "categoryName")}  ({J.I(l, "itemCount")} items)",
                    fin("openingQty"), J.D(l, "openingValue"),
                    fin("inwardQty"), same ? J.D(l, "inwardEffRate") : null, J.D(l, "inwardValue"),
                    fin("outwardQty"), same ? J.D(l, "outwardEffRate") : null, J.D(l, "outwardValue"),
                    fin("closingQty"), J.D(l, "closingValue"), J.D(l, "grossProfit"), J.D(l, "outwardValue") != 0 ? J.D(l, "grossProfitPercent") : null
                ], ReportRowKind.Group, key: key);

                foreach (JsonElement i in J.A(l, "items"))
                {
                    string iunit = J.S(i, "unitSymbol");
                    // Item rows always show quantities in the item's own unit. Each rate is shown
                    // only when its matching quantity is non-zero, and the row is flagged when the
                    // closing quantity is negative.
                    tb.Row([
                        J.S(i, "itemName"),
                        Fmt.Qty(J.D(i, "openingQty"), iunit), J.D(i, "openingValue"),
                        Fmt.Qty(J.D(i, "inwardQty"), iunit), J.D(i, "inwardQty") != 0 ? J.D(i, "inwardEffRate") : null, J.D(i, "inwardValue"),
                        Fmt.Qty(J.D(i, "outwardQty"), iunit), J.D(i, "outwardQty") != 0 ? J.D(i, "outwardEffRate") : null, J.D(i, "outwardValue"),
                        Fmt.Qty(J.D(i, "closingQty"), iunit), J.D(i, "closingValue"), J.D(i, "profitValue"), J.D(i, "outwardValue") != 0 ? J.D(i, "profitPercent") : null
                    ], ReportRowKind.Detail, 1, M.Item(i, "stockItemId", "itemName"), parent: key, alert: J.D(i, "closingQty") < 0);
                }
            }
            // Thirteen cells for thirteen columns. Every quantity and rate cell is null and only
            // the value, gross-profit and GP % figures are filled, with GP % again left empty when
            // the total outward value is 0.
            tb.Total(["Grand Total", null, J.D(r, "totalOpeningValue"), null, null, J.D(r, "totalInwardValue"), null, null, J.D(r, "totalOutwardValue"), null, J.D(r, "totalClosingValue"), J.D(r, "totalGrossProfit"),
                J.D(r, "totalOutwardValue") != 0 ? J.D(r, "totalGrossProfitPercent") : null]);
            tb.Condensed();
            return One(tb.Done("Pick a stock category (with its sub-categories) to see only it; Analysis (F6) gives its suppliers / customers, voucher types, months and each item's movement class."),
                Money("Inward Value", J.D(r, "totalInwardValue")),
                Money("Outward Value", J.D(r, "totalOutwardValue")),
                Money("Gross Profit", J.D(r, "totalGrossProfit"), J.D(r, "totalGrossProfit") < 0 ? SummaryTone.Negative : SummaryTone.Positive));
        }

        /// <summary>
        /// Tally's "Group Summary"/"Category Summary": one line per stock
        /// group/category with opening, inward, outward and closing figures,
        /// rolled up the tree.
        /// </summary>
        private static TabulatedReport StockRollup(JsonElement r, LayoutContext c, bool byCategory)
        {
            string nodeWord = byCategory ? "Stock Category" : "Stock Group";
            // The tree comes from the context's categories or item groups, and each entry's parent
            // is read from the matching parent-id field.
            var idx = GroupIndex.From(byCategory ? c.StockCategories : c.ItemGroups,
                byCategory ? "parentCategoryId" : "parentGroupId");
            var tb = new TB(nodeWord + " Summary").Text(nodeWord, 260);
            // Each of the four periods adds a Quantity, Rate and Value column, giving thirteen
            // columns with the name column.
            foreach (string p in new[] { "Opening Balance", "Inwards", "Outwards", "Closing Balance" })
                tb.Qty("Quantity", p).Rate("Rate", p).Amt("Value", p);
            List<JsonElement> lines = [.. J.A(r, "lines")];
            // Maps a line to its tree node. A line with no group or category id is assigned to the
            // context's ungrouped or uncategorised node.
            Guid Node(JsonElement l) => (byCategory ? J.G(l, "stockCategoryId") : J.G(l, "itemGroupId"))
                ?? (byCategory ? c.UncategorizedStockCategoryId : c.UngroupedStockGroupId);
            // Lines are bucketed by node once, so both Subtree and LevelChildren can look up a
            // node's own lines directly.
            Dictionary<Guid, List<JsonElement>> byNode = lines.GroupBy(Node).ToDictionary(g => g.Key, g => g.ToList());
            var memo = new Dictionary<Guid, List<JsonElement>>();

            // Every line under a node and its sub-nodes, cached per node. Guid.Empty also collects
            // the lines whose node the index does not know.
            List<JsonElement> Subtree(Guid id)
            {
                // The entry is stored in memo before children are visited. A parent chain that
                // loops back then returns the partly filled list instead of recursing forever.
                if (memo.TryGetValue(id, out var cached)) return cached;
                var all = new List<JsonElement>();
                memo[id] = all;
                // Besides its own node, the Guid.Empty subtree takes the lines of every node the
                // index does not contain, so those lines still get a row.
                foreach (var (node, own) in byNode)
                    if (node == id || (id == Guid.Empty && !idx.AllIds.Contains(node)))
                        all.AddRange(own);
                // A node listed as its own child is skipped to avoid counting its lines twice.
                foreach (Guid child in idx.Children(id))
                    if (child != id) all.AddRange(Subtree(child));
                return all;
            }
            // The top-level nodes of the index.
            bool NeededSub(Guid id) => idx.Parent(id) is null;

            // Writes a node's own item rows first, then the group rows of the sub-nodes beneath
            // it. All of them take the node's key as their parent.
            void LevelChildren(Guid id, int indent, string? parent)
            {
                if (byNode.TryGetValue(id, out List<JsonElement>? own))
                    foreach (JsonElement l in own)
                    {
                        // Each item's figures go through the same RollUp as its group, so item and
                        // group rows use the same column order: quantity, rate (value over quantity) and value for
                        // each of opening, inward, outward and closing.
                        decimal[] row = RollUp([l]).U;
                        // In the rolled-up array, even slots hold quantities and odd slots hold
                        // values for opening, inward, outward and closing in that order. Each rate
                        // is RateOf(value, quantity) for its period, passed through RateIfMoved
                        // with that period's quantity.
                        tb.Row([J.S(l, "itemName"),
                            row[0], RateIfMoved(row[0], RateOf(row[1], row[0])), row[1], row[2], RateIfMoved(row[2], RateOf(row[3], row[2])), row[3], row[4], RateIfMoved(row[4], RateOf(row[5], row[4])), row[5], row[6], RateIfMoved(row[6], RateOf(row[7], row[6])), row[7]],
                            ReportRowKind.Detail, indent, M.Item(l, "stockItemId", "itemName"), null, parent);
                    }
                foreach (Guid sub in idx.DescendantChildrenOf(byNode, id))
                    Emit(sub, indent, parent);
            }
            // Writes one group row with its subtree totals and then its contents one indent
            // deeper. A node whose subtree has no lines produces no row at all, so empty groups
            // disappear from the report.
            void Emit(Guid id, int indent, string? parent)
            {
                List<JsonElement> sub = Subtree(id);
                if (sub.Count == 0)
                    return;
                // The U array is used, so a group whose lines span more than one unit shows zero
                // quantities while its values stay summed.
                decimal[] v = RollUp(sub).U;
                // The key prefix differs by tree kind ("sc:" for categories, "sg:" for groups),
                // and the child rows emitted by LevelChildren use it as their parent.
                string key = (byCategory ? "sc:" : "sg:") + id;
                tb.Row([idx.Name(id), v[0], RateIfMoved(v[0], RateOf(v[1], v[0])), v[1], v[2], RateIfMoved(v[2], RateOf(v[3], v[2])), v[3], v[4], RateIfMoved(v[4], RateOf(v[5], v[4])), v[5], v[6], RateIfMoved(v[6], RateOf(v[7], v[6])), v[7]],
                    ReportRowKind.Group, indent, key: key, parent: parent);
                LevelChildren(id, indent + 1, key);
            }
            // Only the roots, nodes with no parent, are emitted here, in name order. Their
            // descendants follow through Emit and LevelChildren.
            foreach (Guid id in idx.AllIds.Where(NeededSub).OrderBy(idx.Name))
                Emit(id, 0, null);
            // The catch-all for lines whose node is unknown to the index comes last. It writes
            // nothing when there are no such lines.
            Emit(Guid.Empty, 0, null);

            // The grand total uses the un-zeroed sums T over all lines, but only the four value
            // cells (slots 1, 3, 5 and 7) are shown. The quantity and rate cells stay null.
            decimal[] T = RollUp(lines).T;
            tb.Total(["Grand Total", null, null, T[1], null, null, T[3], null, null, T[5], null, null, T[7]]);
            tb.Condensed();
            return One(
                tb.Done($"Figures come from the same stock walk as Stock Summary. Double-click a {nodeWord.ToLowerInvariant()} to expand or collapse it."),
                Money("Opening Value", T[1]), Money("Inwards", T[3]), Money("Outwards", T[5]), Money("Closing Value", T[7], SummaryTone.Positive));
        }

        /// <summary>
        /// Opening, inward, outward and closing sums of the lines as quantity/value pairs (see
        /// <see cref="SumStockLines"/>): T as summed, U with the quantities zeroed when the lines
        /// are in more than one unit.
        /// </summary>
        private static (decimal[] U, decimal[] T) RollUp(IEnumerable<JsonElement> lines)
        {
            // SumStockLines supplies the period sums and the set of units seen across the lines.
            var (sums, units) = SumStockLines(lines);
            // The sums are cloned so that zeroing the quantities in U does not change T, which the
            // caller also uses.
            var u = (decimal[])sums.Clone();
            // When lines in, say, kg and pcs are mixed, units.Count is 2. Slots 0, 2, 4 and 6 (the
            // quantities) become 0 in U, while slots 1, 3, 5 and 7 keep the summed values.
            if (units.Count > 1)
                for (var k = 0; k < u.Length; k += 2) u[k] = 0m;
            return (u, sums);
        }

        /// <summary>
        /// Tally's "List of Stock Items": one line per item (stock and rates),
        /// ordered by closing quantity.
        /// </summary>
        private static TabulatedReport StockItemList(JsonElement r, string title, string empty)
        {
            var tb = new TB(title).Text("Item", 260).Text("Item Group").Qty("Closing Qty").Qty("Reorder Level").Text("Unit").Amt("Sales Rate").Amt("Purchase Rate");
            // Rows are sorted by ascending closing quantity, so negative and zero stock come
            // first.
            foreach (JsonElement l in J.Items(r).OrderBy(i => J.D(i, "currentStockQty")))
            {
                decimal q = J.D(l, "currentStockQty"), rol = J.D(l, "reorderLevel");
                // Zero stock is written as the literal "0", and a reorder level of zero or less
                // shows as blank. Rows with negative stock are flagged.
                tb.Row([J.S(l, "name"), J.S(l, "itemGroupName"), q == 0 ? "0" : Fmt.Qty(q), rol > 0 ? Fmt.Qty(rol) : "", J.S(l, "unitSymbol"), J.D(l, "salesRate"), J.D(l, "purchaseRate")],
                    ReportRowKind.Detail, meta: new ReportRowMetadata { StockItemId = J.G(l, "id"), StockItemName = J.S(l, "name") }, alert: q < 0);
            }
            // The empty-state message is passed only when no rows were added. The Items card
            // counts the rows written.
            return One(tb.Done(tb.Count == 0 ? empty : null), Card("Items", Fmt.Cnt(tb.Count)));
        }

        /// <summary>
        /// The history grid and the Stock Ledgers snapshot are one result; the two
        /// row sets have different shapes, so they become two tables.
        /// </summary>
        private static TabulatedReport StockValuationHistory(JsonElement r)
        {
            var hist = new TB("Closing Stock Values").Date("As On").Text("Stock Ledger").Amt("Value").Date("Effective Until").Text("Narration");
            // Entries are ordered by the asOfDate text in descending order before their rows are
            // added.
            foreach (JsonElement e in J.A(r, "entries").OrderByDescending(e => J.S(e, "asOfDate")))
                hist.Detail([J.Dt(e, "asOfDate"), J.S(e, "ledgerName"), J.D(e, "value"), J.Dt(e, "effectiveUntilDate"), J.S(e, "narration")]);
            var ledgers = new TB("Stock Ledgers").Text("Ledger").Text("Group").Bal("Opening").Amt("Current Balance").Cnt("Entries");
            foreach (JsonElement l in J.A(r, "stockLedgers"))
                ledgers.Row([J.S(l, "ledgerName"), J.S(l, "accountGroupName"), Fmt.Bal(J.D(l, "openingBalance"), J.Side(l, "openingBalanceType")), J.D(l, "currentBalance"), J.I(l, "entryCount")],
                    ReportRowKind.Detail, meta: M.Ledger(l, "ledgerId", "ledgerName"));
            // The two row sets differ in shape, so they are returned as two tables. The card
            // reports which stock basis the result says is in effect.
            return Many([hist.Done(), ledgers.Done()],
                Card("Stock Basis", J.B(r, "effectiveUseLedger") ? "Stock-in-Hand ledger" : "Item-wise stock valuation"));
        }

        private static TabulatedReport PriceLists(JsonElement r)
        {
            var tb = new TB("Price Lists").Text("Price List").Text("Slabs").Cnt("Items").Date("Valid From").Date("Valid To").Text("Active");
            // Empty slab names are dropped before the slabs are joined with commas.
            foreach (JsonElement l in J.Items(r))
                tb.Detail([J.S(l, "name"), string.Join(", ", J.Strings(l, "slabs").Where(s => s.Length > 0)), J.I(l, "itemCount"), J.Dt(l, "startDate"), J.Dt(l, "endDate"), J.B(l, "isActive") ? "Yes" : "No"]);
            return One(tb.Done());
        }

        /// <summary>
        /// The output and input tax each get their own per-rate table; the net
        /// figure is shown as its own summary card rather than a row in either
        /// table, since it nets the two together.
        /// </summary>
        private static ReportTable GstRateTable(string title, IEnumerable<JsonElement> lines, decimal totalTaxable, decimal totalTax, string empty)
        {
            var tb = new TB(title).Text("GST Rate").Amt("Taxable Value").Amt("CGST").Amt("SGST").Amt("IGST").Amt("Total Tax");
            // The CGST, SGST and IGST totals are summed here from the lines. The taxable and
            // total-tax totals come from the caller, who reads them from the result.
            decimal cgst = 0, sgst = 0, igst = 0;
            foreach (JsonElement l in lines)
            {
                cgst += J.D(l, "cgstAmount"); sgst += J.D(l, "sgstAmount"); igst += J.D(l, "igstAmount");
                tb.Detail([$"{J.D(l, "gstRatePercent"):0.##}%", J.D(l, "taxableValue"), J.D(l, "cgstAmount"), J.D(l, "sgstAmount"), J.D(l, "igstAmount"), J.D(l, "totalTaxAmount")]);
            }
            // With no rows the table is finished with the caller's empty message and no total row.
            if (tb.Count == 0) return tb.Done(empty);
            tb.Total(["Total", totalTaxable, cgst, sgst, igst, totalTax]);
            return tb.Done();
        }

        private static TabulatedReport GstSummary(JsonElement r)
        {
            decimal net = J.D(r, "netTaxPayable");
            ReportTable output = GstRateTable("Output Tax (Sales)", J.A(r, "outputTax"),
                J.D(r, "totalOutputTaxable"), J.D(r, "totalOutputTax"), "No outward supplies in this period.");
            // The ??= assignment adds the computation note only if the output table has no note
            // yet, so a note already set is not overwritten.
            output.Note ??= "Computed from each item's GST rate and the party's State vs your company's State - not from tax ledger amounts.";
            ReportTable input = GstRateTable("Input Tax Credit (Purchases)", J.A(r, "inputTax"),
                J.D(r, "totalInputTaxable"), J.D(r, "totalInputTax"), "No inward supplies in this period.");
            // The sign of the net figure picks the card's title and tone, and the card shows its
            // absolute value. A net of -500 shows as "Net GST Receivable / Carried Forward" with
            // 500 and the positive tone.
            return Many([output, input],
                Money("Output Tax", J.D(r, "totalOutputTax")),
                Money("Input Tax Credit", J.D(r, "totalInputTax")),
                Money(net >= 0 ? "Net GST Payable" : "Net GST Receivable / Carried Forward", Math.Abs(net), net >= 0 ? SummaryTone.Negative : SummaryTone.Positive));
        }

        private static TabulatedReport HsnSummary(JsonElement r)
        {
            var tb = new TB("HSN/SAC Summary").Text("HSN/SAC").Text("Rate").Qty("Qty").Amt("Taxable Value").Amt("CGST").Amt("SGST").Amt("IGST").Amt("Total Tax");
            decimal cgst = 0, sgst = 0, igst = 0;
            foreach (JsonElement l in J.A(r, "lines"))
            {
                cgst += J.D(l, "cgstAmount"); sgst += J.D(l, "sgstAmount"); igst += J.D(l, "igstAmount");
                tb.Detail([J.S(l, "hsnCode"), $"{J.D(l, "gstRatePercent"):0.##}%", Fmt.Qty(J.D(l, "quantity"), J.S(l, "unitSymbol")),
                    J.D(l, "taxableValue"), J.D(l, "cgstAmount"), J.D(l, "sgstAmount"), J.D(l, "igstAmount"), J.D(l, "totalTaxAmount")]);
            }
            // A total row is added only when at least one HSN line was written. Its quantity and
            // rate cells stay empty because the lines can differ in unit and rate.
            if (tb.Count > 0)
                tb.Total(["Total", null, null, J.D(r, "totalTaxableValue"), cgst, sgst, igst, J.D(r, "totalTaxAmount")]);
            return One(tb.Done(tb.Count == 0 ? "No outward supplies in this period." : "Outward supplies only (Sales, POS Invoice, net of Credit Notes). Items without an HSN code are grouped under (No HSN)."),
                Money("Taxable Value", J.D(r, "totalTaxableValue")), Money("Total Tax", J.D(r, "totalTaxAmount")));
        }

        // -- Network stock --------------------------------------------------

        /// <summary>
        /// One row per item, one column per other branch, then a second table of
        /// branch coverage. Red flags a row that is out of stock here while
        /// another branch holds it.
        /// </summary>
        private static TabulatedReport NetworkStock(JsonElement r)
        {
            List<JsonElement> branches = [.. J.A(r, "branches")];
            // The branch flagged as this one is found by index. If no branch carries the flag,
            // here is -1 and every branch gets a column.
            int here = branches.FindIndex(b => J.B(b, "isThisBranch"));
            // Each branch keeps its original index, which later picks its figure from the per-item
            // quantities list.
            var columns = branches.Select((b, i) => (b, i)).Where(x => x.i != here).ToList();

            var items = new TB("Stock at Other Branches")
                .Text("Item", 240).Text("Part No").Text("Item Group").Text("Unit", 70)
                .Qty("This branch").Qty("Other branches").Cnt("Branches with stock");
            foreach ((JsonElement b, _) in columns)
            {
                string code = J.S(b, "branchCode"), name = J.S(b, "branchName");
                // The column header is the branch code, a separator and the name, or the name
                // alone when the code is empty.
                items.Qty(code is { Length: > 0 } ? code + " · " + name : name);
            }
            items.Amt("Sales Rate");

            int shorted = 0;
            foreach (JsonElement l in J.A(r, "items"))
            {
                List<decimal> quantities = J.Numbers(l, "quantities");
                decimal mine = J.D(l, "hereQuantity"), elsewhere = J.D(l, "elsewhereQuantity");
                // A row is flagged when this branch has none of the item (zero or less) while
                // other branches together hold a positive quantity. The count of such rows feeds
                // the summary card.
                bool trap = mine <= 0 && elsewhere > 0;
                if (trap) shorted++;
                var row = new List<object?> { J.S(l, "name"), J.S(l, "partNumber"), J.S(l, "groupName"), J.S(l, "unit"), mine, elsewhere, J.I(l, "branchesWithStock") };
                // A quantities list shorter than the branch list yields 0 for each missing branch
                // instead of failing.
                foreach ((_, int i) in columns) row.Add(i < quantities.Count ? quantities[i] : 0m);
                row.Add(J.D(l, "salesRate"));
                items.Row([.. row], ReportRowKind.Detail, meta: M.Item(l, "stockItemId", "name"), alert: trap);
            }

            var coverage = new TB("Branches")
                .Text("Branch", 220).Text("Code", 90).Text("City").Text("Phone").Text("Last sync with HQ", 170);
            foreach (JsonElement b in branches)
            {
                // The sync time is parsed as UTC when it carries no offset and is shown in local
                // time. Text that does not parse leaves the cell blank.
                string when = DateTimeOffset.TryParse(J.S(b, "lastSyncAtUtc"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset at)
                    ? at.ToLocalTime().ToString("dd-MMM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "";
                coverage.Row([J.S(b, "branchName") + (J.B(b, "isThisBranch") ? "  (this branch)" : J.B(b, "isHeadquarters") ? "  (head office)" : ""),
                    J.S(b, "branchCode"), J.S(b, "city"), J.S(b, "phoneNumber"), when], ReportRowKind.Detail);
            }

            TabulatedReport report = Many([
                items.Done("Red rows: out of stock here, held at another branch - ask HQ for a transfer (or the branch) before confirming the order. Double-click an item to open its Stock Query here."),
                coverage.Done()],
                Card("Items", Fmt.Cnt(J.I(r, "totalItems"))),
                Card("Short here, held elsewhere", Fmt.Cnt(shorted), shorted > 0 ? SummaryTone.Accent : SummaryTone.Positive),
                Card("Branches", Fmt.Cnt(branches.Count)),
                Card("HQ figures as of", J.Dt(r, "asOfDate") is { } d ? Fmt.Date(d) : "-"));
            string message = J.S(r, "message");
            // With a snapshot the banner states when HQ worked out the figures and when they were
            // received here, and appends any message. Without one it shows the message, or a
            // fallback line when the message is empty.
            report.Banner = J.B(r, "hasSnapshot")
                ? $"From HQ: worked out {LocalStamp(J.S(r, "generatedAtUtc"))}, received here {LocalStamp(J.S(r, "receivedAtUtc"))}. " +
                  $"Vouchers a branch has not synced to HQ yet are not in these figures.{(message.Length > 0 ? " " + message : "")}"
                : (message.Length > 0 ? message : "No stock figures from HQ yet.");
            return report;
        }

        /// <summary>
        /// Formats a rate with up to three decimals in the invariant culture, so 18m gives "18" and
        /// 12.5m gives "12.5".
        /// </summary>
        private static string RatePct(decimal r) => r.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
