/*
 * Defines the fixed set of interface commands and the groups they belong to, and answers lookups
 * over them. The C shorthand builds each command once, when the class is first used. WithLabels
 * then walks the finished array: for each command found in LabelTable it overwrites the Vietnamese
 * and Japanese labels, and for each command named in MergedTable it records the command it
 * duplicates. Find, InGroup, VisibleInGroup and MergedCommands all scan that one array in written
 * order, so the array order is also the order they return. FromLcid and Parse turn a Windows
 * locale number or a typed code into a UiLanguage, and both fall back to English.
 */
using System.Collections.Generic;
using System.Linq;

namespace JaldaTec.Kernel.Ui
{
    /// <summary>
    /// All members are static, so every caller shares one catalog and one set of CommandInfo
    /// objects. Static field initializers run in written order, so Groups is built before All. All
    /// reaches LabelTable and MergedTable only through method calls, so no static field is read
    /// before it is assigned. An exception while All is built would surface as a
    /// TypeInitializationException on the first use of the class.
    /// </summary>
    public static class CommandCatalog
    {
        /// <summary>
        /// Keeps the long command list in All compact: it forwards its six arguments unchanged and
        /// in the same order to the CommandInfo constructor. The argument order at each call site
        /// must therefore match that constructor. All six parameters are strings, so swapping two
        /// of them still compiles and only shows up as wrong text or a wrong group.
        /// </summary>
        private static CommandInfo C(string n, string g, string l, string vi, string en, string ja)
        {
            return new CommandInfo(n, g, l, vi, en, ja);
        }

        /// <summary>
        /// Vietnamese and Japanese labels per command.
        /// </summary>
        private static Dictionary<string, string[]> LabelTable()
        {
            // The case-insensitive comparer lets WithLabels find an entry even if a name in All
            // differs only in letter case; for example, "ribaseflange" would still match
            // "RIBaseFlange". Entries are stored through the indexer rather than Add, so a
            // repeated key silently keeps its last value instead of throwing. A new dictionary is
            // built on each call, and the only call is the one WithLabels makes while All is
            // initialised.
            var t = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
            // Every value array here holds exactly two strings, because WithLabels reads index 0
            // into LabelVi and index 1 into LabelJa. An array with one string would throw
            // IndexOutOfRangeException during type initialization. An array with three would have
            // its third string ignored.
            t["RIBaseFlange"] = new[] { "Base Flange", "ベースフランジ" };
            t["RIEdgeFlange"] = new[] { "Edge Flange", "エッジフランジ" };
            t["RIEditFlangeProfile"] = new[] { "Sửa biên flange", "フランジ形状編集" };
            t["RIMiterFlange"] = new[] { "Miter Flange", "マイターフランジ" };
            t["RISweptFlange"] = new[] { "Swept Flange", "スイープフランジ" };
            t["RIHem"] = new[] { "Hem", "ヘム" };
            t["RISketchedBend"] = new[] { "Sketched Bend", "スケッチベンド" };
            t["RIJog"] = new[] { "Jog", "ジョグ" };
            t["RILoftedBend"] = new[] { "Lofted Bend", "ロフトベンド" };
            t["RIConvertToSheetMetal"] = new[] { "Chuyển thành tôn", "板金に変換" };
            t["RIInsertBends"] = new[] { "Chèn bend", "曲げ挿入" };
            t["RIEditBendRadii"] = new[] { "Sửa bán kính bend", "曲げ半径編集" };
            t["RISheetMetalSettings"] = new[] { "Thiết lập tôn", "板金設定" };
            t["RIGauge"] = new[] { "Bảng gauge", "ゲージ表" };
            t["RIRegen"] = new[] { "Dựng lại", "再構築" };
            t["RIClosedCorner"] = new[] { "Closed Corner", "閉じたコーナー" };
            t["RIBreakCorner"] = new[] { "Bo/vát góc", "ブレークコーナー" };
            t["RICornerRelief"] = new[] { "Corner Relief", "コーナーリリーフ" };
            t["RIWeldedCorner"] = new[] { "Welded Corner", "溶接コーナー" };
            t["RICrossBreak"] = new[] { "Cross Break", "クロスブレーク" };
            t["RIGusset"] = new[] { "Gusset", "ガセット" };
            t["RICut"] = new[] { "Cắt", "カット" };
            t["RINormalCut"] = new[] { "Normal Cut", "ノーマルカット" };
            t["RIHole"] = new[] { "Lỗ", "穴" };
            t["RIFormTool"] = new[] { "Form Tool", "成形ツール" };
            t["RIStamp"] = new[] { "Dập nổi", "スタンプ" };
            t["RIMakeFormTool"] = new[] { "Tạo form tool", "成形ツール作成" };
            t["RIVent"] = new[] { "Vent", "ベント" };
            t["RITabSlot"] = new[] { "Tab và slot", "タブとスロット" };
            t["RILinearPattern"] = new[] { "Nhân thẳng", "直線パターン" };
            t["RICircularPattern"] = new[] { "Nhân tròn", "円形パターン" };
            t["RIMirrorFeature"] = new[] { "Đối xứng", "ミラー" };
            t["RIMirrorBody"] = new[] { "Chi tiết đối xứng", "対称部品" };
            t["RIFlatten"] = new[] { "Trải phẳng", "展開" };
            // RIFlatten and RIFlatPattern are separate keys with separate labels; matching goes by
            // the whole name, never by prefix.
            t["RIFlatPattern"] = new[] { "Flat Pattern", "展開図" };
            t["RIFlatPatternSettings"] = new[] { "Thiết lập trải phẳng", "展開設定" };
            t["RIExportFlatDxf"] = new[] { "Xuất DXF", "DXF出力" };
            t["RIUnfold"] = new[] { "Unfold", "アンフォールド" };
            t["RIFold"] = new[] { "Fold", "フォールド" };
            t["RIPunchTable"] = new[] { "Bảng punch", "パンチテーブル" };
            t["RIFeatures"] = new[] { "Cây feature", "フィーチャー一覧" };
            t["RIEditFeature"] = new[] { "Sửa feature", "フィーチャー編集" };
            t["RISuppress"] = new[] { "Suppress", "抑制" };
            t["RIUnsuppress"] = new[] { "Unsuppress", "抑制解除" };
            t["RIDeleteFeature"] = new[] { "Xoá feature", "フィーチャー削除" };
            t["RIRenameFeature"] = new[] { "Đổi tên", "名前変更" };
            t["RIMoveFeature"] = new[] { "Đổi thứ tự", "順序変更" };
            t["RIRollback"] = new[] { "Rollback", "ロールバック" };
            t["RIUnfoldSolid"] = new[] { "Trải khối 3D", "3D展開" };
            t["RIProfileUnfold"] = new[] { "Trải tiết diện", "断面展開" };
            t["RIBendCalc"] = new[] { "Tính gập", "曲げ計算" };
            t["RIBendMark"] = new[] { "Đánh dấu gập", "曲げ線設定" };
            t["RIPerforate"] = new[] { "Đục lỗ lưới", "パンチング" };
            t["RIPartMass"] = new[] { "Khối lượng", "質量" };
            t["RISmBlank"] = new[] { "Phôi dập", "プレスブランク" };
            t["RITubeDraw"] = new[] { "Bản vẽ ống", "パイプ図" };
            t["RIInsertComponent"] = new[] { "Chèn component", "構成部品挿入" };
            t["RIMate"] = new[] { "Mate", "合致" };
            t["RIMateEdit"] = new[] { "Sửa mate", "合致編集" };
            t["RISolveAssembly"] = new[] { "Giải mate", "再計算" };
            t["RIDrag"] = new[] { "Kéo", "ドラッグ" };
            t["RIFix"] = new[] { "Cố định", "固定" };
            t["RIFloat"] = new[] { "Thả", "フロート" };
            t["RIComponentPattern"] = new[] { "Nhân component", "構成部品パターン" };
            t["RIMirrorComponents"] = new[] { "Đối xứng component", "構成部品ミラー" };
            t["RIExplodeStep"] = new[] { "Bước nổ", "分解ステップ" };
            t["RIExplode"] = new[] { "Nổ", "分解" };
            t["RICollapse"] = new[] { "Thu lại", "分解解除" };
            t["RIInterference"] = new[] { "Kiểm giao nhau", "干渉チェック" };
            t["RIMassProperties"] = new[] { "Khối lượng lắp ráp", "質量特性" };
            t["RIBom"] = new[] { "BOM", "部品表" };
            t["RIHardware"] = new[] { "Phụ kiện", "締結部品" };
            // Values may repeat across keys; this Japanese label matches the one for RISuppress.
            // The same holds for RIBom and RIShopBom, because lookups go only by key.
            t["RISuppressComponent"] = new[] { "Suppress component", "抑制" };
            t["RIHideComponent"] = new[] { "Ẩn component", "非表示" };
            t["RIAssemblyTree"] = new[] { "Cây lắp ráp", "ツリー" };
            t["RINewSheet"] = new[] { "Trang mới", "新規シート" };
            t["RIStandardViews"] = new[] { "Ba hình chiếu", "標準3面図" };
            t["RIFlatPatternView"] = new[] { "View trải phẳng", "展開図ビュー" };
            t["RISectionView"] = new[] { "Mặt cắt", "断面図" };
            t["RIGdt"] = new[] { "GD&T", "幾何公差" };
            t["RIDatum"] = new[] { "Chuẩn", "データム" };
            t["RISurfaceFinish"] = new[] { "Độ nhám", "表面性状" };
            t["RIProjectedView"] = new[] { "Hình chiếu phụ", "投影図" };
            t["RIAuxiliaryView"] = new[] { "Hình chiếu phụ trợ", "補助投影図" };
            t["RIModelItems"] = new[] { "Kích thước mô hình", "モデルアイテム" };
            t["RILinkedNote"] = new[] { "Renvabex chú liên kết", "リンク注記" };
            t["RIDetailView"] = new[] { "Hình trích", "詳細図" };
            t["RIBrokenView"] = new[] { "Hình cắt ngắn", "破断図" };
            t["RIDrawingTable"] = new[] { "Bảng", "表" };
            t["RIAutoDimension"] = new[] { "Kích thước tự động", "自動寸法" };
            t["RIAutoBalloon"] = new[] { "Balloon tự động", "自動バルーン" };
            t["RIAutoWeldSymbols"] = new[] { "Ký hiệu hàn tự động", "自動溶接記号" };
            t["RIRevision"] = new[] { "Sửa đổi", "改訂" };
            t["RIUpdateViews"] = new[] { "Cập nhật view", "ビュー更新" };
            t["RIExportPdf"] = new[] { "Xuất PDF", "PDF出力" };
            t["RIExportSheetDxf"] = new[] { "Xuất DXF trang", "シートDXF出力" };
            t["RIReleasePart"] = new[] { "Phát hành chi tiết", "部品出図" };
            t["RIReleaseAssembly"] = new[] { "Phát hành assembly", "組立出図" };
            t["RIShopAutoSheet"] = new[] { "Trang tự động", "自動製作図" };
            t["RIShopViews"] = new[] { "3 hình chiếu", "3面図" };
            t["RIHoleDims"] = new[] { "Kích thước lỗ", "穴寸法" };
            t["RIChainDim"] = new[] { "Kích thước chuỗi", "直列寸法" };
            t["RIShopPartInfo"] = new[] { "Nhãn chi tiết", "部品情報ラベル" };
            t["RIShopBalloon"] = new[] { "Balloon", "バルーン" };
            t["RIShopBom"] = new[] { "Bảng BOM", "部品表" };
            t["RITitleBlock"] = new[] { "Khung tên", "表題欄" };
            t["RIWeldSymbol"] = new[] { "Ký hiệu hàn", "溶接記号" };
            t["RICutCheck"] = new[] { "Kiểm biên cắt", "切断チェック" };
            t["RIToArcs"] = new[] { "Thành cung", "円弧化" };
            t["RICutOrder"] = new[] { "Thứ tự cắt", "切断順序" };
            t["RICutCost"] = new[] { "Giá cắt", "切断見積" };
            t["RIDxfParts"] = new[] { "DXF từng chi tiết", "部品別DXF" };
            t["RINesting"] = new[] { "Xếp phôi", "ネスティング" };
            t["RIAudit"] = new[] { "Kiểm hồ sơ", "監査" };
            t["RIClash"] = new[] { "Va chạm", "干渉" };
            t["RIDraftCheck"] = new[] { "Góc thoát khuôn", "抜き勾配" };
            t["RIThicknessCheck"] = new[] { "Bề dày thành", "肉厚" };
            t["RIDeviation"] = new[] { "Sai lệch", "偏差" };
            t["RIBomManager"] = new[] { "Quản lý BOM", "BOMマネージャー" };
            // Product and format names are given the same text in both slots, so both languages
            // show them unchanged.
            t["RIImportAi"] = new[] { "Illustrator", "Illustrator" };
            t["RIImportCdr"] = new[] { "CorelDRAW", "CorelDRAW" };
            t["RIImageCnc"] = new[] { "Ảnh CNC", "画像CNC" };
            t["RIImportIfc"] = new[] { "IFC", "IFC" };
            t["RIProfile"] = new[] { "Profile xưởng", "工場プロファイル" };
            t["RIBendRules"] = new[] { "Luật gập", "曲げルール" };
            t["RIPerfReport"] = new[] { "Đo thời gian", "処理時間" };
            t["RIHelp"] = new[] { "Trợ giúp", "ヘルプ" };
            t["RILanguage"] = new[] { "Ngôn ngữ", "言語" };
            // The dictionary is handed only to WithLabels and is never exposed outside the class,
            // so later edits to it cannot reach callers.
            return t;
        }

        /// <summary>
        /// Maps a command name to the name of the command it duplicates; WithLabels copies each
        /// value into that command's AliasOf. Nothing here checks that a value names an existing
        /// command. Find returns null for a name that is not in All, so a value must be spelled as
        /// an entry in All, ignoring case.
        /// </summary>
        private static Dictionary<string, string> MergedTable()
        {
            // Uses the same case-insensitive comparer as LabelTable, so a name that finds its
            // labels also finds its alias entry.
            var t = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // Alias and target sit in the same "form" group, and RINormalCut directly follows
            // RICut in All.
            t["RINormalCut"] = "RICut";
            // This alias crosses groups: RITitleBlock is listed under "shop", while RINewSheet is
            // under "drw". Code that follows AliasOf can therefore land in a group other than the
            // one that lists the alias.
            t["RITitleBlock"] = "RINewSheet";
            return t;
        }

        /// <summary>
        /// Post-processes the freshly built array in place and returns the same array instance, so
        /// the All field ends up holding the labelled objects. Assigning through the loop variable
        /// changes the stored entries because CommandInfo is a reference type. A command absent
        /// from a table keeps whatever value it already had for that field.
        /// </summary>
        private static CommandInfo[] WithLabels(CommandInfo[] all)
        {
            // Both tables are built once before the loop, not once per command.
            var labels = LabelTable();
            var merged = MergedTable();
            // Each iteration touches only its own entry, so the visiting order does not change the
            // outcome.
            foreach (var c in all)
            {
                // TryGetValue avoids a KeyNotFoundException for names missing from the table. Such
                // a command keeps the LabelVi and LabelJa it received at construction.
                if (labels.TryGetValue(c.Name, out var l))
                {
                    c.LabelVi = l[0];
                    c.LabelJa = l[1];
                }
                // This check runs independently of the label lookup, so an alias also gets its own
                // labels. For example, RINormalCut gets LabelVi "Normal Cut" and LabelJa from
                // LabelTable, and AliasOf "RICut" from MergedTable.
                if (merged.TryGetValue(c.Name, out var alias)) c.AliasOf = alias;
            }
            // Returning the same array lets the All initializer wrap build and post-processing in
            // one expression.
            return all;
        }

        /// <summary>
        /// Scans All from the start using an ordinal comparison that ignores case, returns the
        /// first match, and returns null when nothing matches. It does not follow AliasOf:
        /// Find("RINormalCut") returns the alias entry itself, not RICut, and any redirect is left
        /// to the caller. Each call is a full linear scan, with no index kept.
        /// </summary>
        public static CommandInfo Find(string name)
        {
            return All.FirstOrDefault(c => string.Equals(c.Name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches Group with ==, which is ordinal and case-sensitive, unlike Find. InGroup("sm")
        /// yields the commands grouped as "sm", while InGroup("SM") yields nothing. Hidden aliases
        /// are included, so InGroup("form") yields both RICut and RINormalCut.
        /// </summary>
        public static IEnumerable<CommandInfo> InGroup(string groupId)
        {
            // yield return defers the work: nothing is scanned until the result is enumerated, and
            // each enumeration scans All again.
            foreach (var c in All) if (c.Group == groupId) yield return c;
        }

        /// <summary>
        /// The buttons a group is made of: every command but the hidden merge
        /// aliases.
        /// </summary>
        public static IEnumerable<CommandInfo> VisibleInGroup(string groupId)
        {
            // Same lazy scan and comparison as InGroup, but it also drops entries whose Hidden
            // flag is set. Because the flag is read during enumeration, the result follows each
            // command's Hidden value at the time it is iterated.
            foreach (var c in All) if (c.Group == groupId && !c.Hidden) yield return c;
        }

        /// <summary>Hidden merge aliases.</summary>
        public static IEnumerable<CommandInfo> MergedCommands
        {
            // Filters on Hidden across all groups at once, so aliases from different groups come
            // back together in catalog order. Each read of the property returns a fresh iterator.
            get { foreach (var c in All) if (c.Hidden) yield return c; }
        }

        /// <summary>
        /// Only the two exact numbers are recognised. Any other value, such as 0 or 1033, takes the
        /// default branch, so this method never fails and always returns one of the three
        /// languages.
        /// </summary>
        public static UiLanguage FromLcid(int lcid)
        {
            // Windows LCIDs: 1041 = Japanese, 1066 = Vietnamese.
            switch (lcid)
            {
                case 1041: return UiLanguage.Ja;
                case 1066: return UiLanguage.Vi;
                // Falling back to English means an unknown system locale still gets a full
                // interface rather than no text.
                default: return UiLanguage.En;
            }
        }

        /// <summary>
        /// Never throws: null becomes an empty string, surrounding white space is trimmed, and
        /// letters are lowered. For example, " JP " becomes "jp" and yields UiLanguage.Ja. Anything
        /// unrecognised, including an empty string or a regional code such as "ja-JP" (lowered to
        /// "ja-jp", which matches no case), falls to English.
        /// </summary>
        public static UiLanguage Parse(string code)
        {
            switch ((code ?? "").Trim().ToLowerInvariant())
            {
                // "vn" is accepted alongside the ISO 639-1 code "vi", and the English language
                // name is accepted too.
                case "vi":
                case "vn":
                case "vietnamese":
                    return UiLanguage.Vi;
                // In the same way, "jp" is accepted alongside the ISO 639-1 code "ja".
                case "ja":
                case "jp":
                case "japanese":
                    return UiLanguage.Ja;
                default:
                    // Parse and FromLcid share the same English fallback, so both paths agree on
                    // unknown input.
                    return UiLanguage.En;
            }
        }

        /// <summary>
        /// Each group's first argument is the id that commands in All give as their group, and that
        /// InGroup and VisibleInGroup compare case-sensitively. A command whose group string
        /// matches none of these ids is still found by Find, but it falls into none of the groups
        /// listed here. Every command in All uses one of these ids. The "bom" group holds a single
        /// command, RIBomManager.
        /// </summary>
        public static readonly IReadOnlyList<CommandGroup> Groups = new[]
        {
            new CommandGroup("sm", "Tôn tấm", "Sheet Metal", "板金"),
            new CommandGroup("corner", "Góc & đường gập", "Corners & Bends", "コーナー・曲げ"),
            new CommandGroup("form", "Dập & cắt", "Forming & Cuts", "成形・カット"),
            new CommandGroup("flat", "Trải phẳng", "Flat Pattern", "展開"),
            new CommandGroup("tree", "Cây feature", "Feature Tree", "フィーチャーツリー"),
            new CommandGroup("smtool", "Công cụ tôn tấm", "Sheet Metal Tools", "板金ツール"),
            new CommandGroup("asm", "Lắp ráp", "Assembly", "アセンブリ"),
            new CommandGroup("drw", "Bản vẽ", "Drawing", "図面"),
            new CommandGroup("shop", "Bản vẽ gia công", "Shop Drawing", "製作図"),
            new CommandGroup("cut", "Chuẩn bị cắt", "Cut Prep", "切断準備"),
            new CommandGroup("check", "Kiểm tra mô hình", "Model Check", "モデルチェック"),
            new CommandGroup("bom", "BOM & chi tiết", "BOM & Parts", "部品表・部品"),
            new CommandGroup("import", "Nhập", "Import", "取込"),
            new CommandGroup("sys", "JaldaTec", "JaldaTec", "JaldaTec"),
        };

        /// <summary>
        /// Initialised after Groups. Each C call passes the command name, a group id from Groups, a
        /// short name, and three longer texts in the vi, en and ja slots. WithLabels then adds
        /// labels and aliases before the array is stored. The array order is the order every lookup
        /// yields, so moving an entry moves it within InGroup and VisibleInGroup results. Names
        /// must stay unique when case is ignored, because Find returns only the first match and
        /// LabelTable cannot keep two keys that differ only by case.
        /// </summary>
        public static readonly IReadOnlyList<CommandInfo> All = WithLabels(new[]
        {
            // Sheet metal
            C("RIBaseFlange", "sm", "Base Flange", "Tấm gốc từ đường kín (lỗ bên trong) hoặc profile hở gập",
                "Base plate from a closed curve (inner holes) or a bent open profile",
                "閉曲線（内側は穴）または開いた断面からベースフランジ"),
            C("RIEdgeFlange", "sm", "Edge Flange", "Flange trên cạnh: dài, góc, vị trí, relief",
                "Flange on an edge: length, angle, position, relief",
                "エッジフランジ（長さ・角度・位置・リリーフ）"),
            C("RIEditFlangeProfile", "sm", "Flange Profile", "Sửa hình flange bằng đường cong kín (tai, lỗ, vát)",
                "Edit the flange shape with closed curves (tabs, holes, tapers)",
                "閉曲線でフランジ形状を編集"),
            C("RIMiterFlange", "sm", "Miter Flange", "Flange nối tiếp trên chuỗi cạnh, góc cắt miter",
                "Flanges along an edge chain with mitred corners",
                "連続エッジにマイターフランジ"),
            C("RISweptFlange", "sm", "Swept Flange", "Quét tiết diện gấp khúc dọc chuỗi cạnh (nhiều nếp gập, góc miter)",
                "Sweep a polyline section along an edge chain (several bends, mitred corners)",
                "折れ線断面をエッジ連続に沿ってスイープ（多段曲げ・マイター）"),
            C("RIHem", "sm", "Hem", "Viền gấp mép kín/mở",
                "Closed or open hem on an edge",
                "ヘミング（閉じ／開き）"),
            C("RISketchedBend", "sm", "Sketched Bend", "Gập một mặt theo đường vẽ trên nó",
                "Bend a face along a line drawn on it",
                "スケッチ線で曲げ"),
            C("RIJog", "sm", "Jog", "Bậc hai gập ngược chiều",
                "Two opposite bends forming an offset",
                "ジョグ（段曲げ）"),
            C("RILoftedBend", "sm", "Lofted Bend", "Chi tiết gập giữa hai đường (phễu, chuyển tiết diện)",
                "Bent part lofted between two curves (hoppers, transitions)",
                "2曲線間のロフト曲げ（ホッパー等）"),
            C("RIConvertToSheetMetal", "sm", "Convert", "Khối tấm có sẵn (STEP/IGES) → chi tiết tham số",
                "Existing sheet solid (STEP/IGES) → parametric part",
                "既存の板ソリッド→パラメトリック板金"),
            C("RIInsertBends", "sm", "Insert Bends", "Khối shell góc sắc → chi tiết tấm: góc sắc thành bend bán kính r, rip góc hộp",
                "Sharp-cornered shelled solid → sheet part: sharp corners become bends of radius r, rip box corners",
                "シャープコーナーのシェル→板金: コーナーを半径 r の曲げに、箱の角をリップ"),
            C("RIEditBendRadii", "sm", "Edit Bend Radii", "Sửa bán kính bend của chi tiết nhận dạng (giữ virtual sharp)",
                "Edit bend radii of a recognised part (virtual sharps kept)",
                "認識部品の曲げ半径を編集（仮想シャープ維持）"),
            C("RISheetMetalSettings", "sm", "SM Settings", "Bề dày, bán kính, vật liệu/K, rãnh V, relief",
                "Thickness, radius, material/K, V-die, relief",
                "板厚・R・材質/K・V幅・リリーフ"),
            C("RIGauge", "sm", "Gauge", "Bảng gauge: bề dày, bán kính cho phép, K",
                "Gauge table: thickness, allowed radii, K",
                "ゲージ表（板厚・許容半径・K）"),
            C("RIRegen", "sm", "Regen", "Dựng lại chi tiết từ tham số",
                "Rebuild the part from its parameters",
                "パラメータから再構築"),

            // Corners & bends
            C("RIClosedCorner", "corner", "Closed Corner", "Kéo dài flange khép góc (butt/overlap/underlap)",
                "Extend flanges to close a corner (butt/overlap/underlap)",
                "コーナーを閉じる（突合せ／重ね）"),
            C("RIBreakCorner", "corner", "Break Corner", "Bo/vát góc tấm",
                "Fillet or chamfer plate corners",
                "コーナーの丸め・面取り"),
            C("RICornerRelief", "corner", "Corner Relief", "Khoét góc hai đường gập (chữ nhật/tròn/ô-van)",
                "Relief where two bends meet (rect/round/obround)",
                "コーナーリリーフ（角・丸・長円）"),
            C("RIWeldedCorner", "corner", "Welded Corner", "Đường hàn góc trong",
                "Weld bead in an inside corner",
                "溶接コーナー"),
            C("RICrossBreak", "corner", "Cross Break", "Gân chéo tăng cứng mặt",
                "Stiffening cross break on a face",
                "クロスブレーク"),
            C("RIGusset", "corner", "Gusset", "Gân tăng cứng tại đường gập",
                "Stiffening gusset across a bend",
                "曲げ部のガセット"),

            // Forming & cuts
            C("RICut", "form", "Cut", "Cắt theo đường kín, vuông góc mặt tấm",
                "Cut a closed curve normal to the sheet",
                "板に垂直なカット"),
            C("RINormalCut", "form", "Normal Cut", "Cắt vuông góc (tên SolidWorks)",
                "Normal cut (SolidWorks name)",
                "ノーマルカット"),
            C("RIHole", "form", "Hole", "Lỗ tròn / lỗ ren ISO 273 tại điểm chọn",
                "Round hole / ISO 273 clearance hole at points",
                "穴（ISO 273 ボルト穴）"),
            C("RIFormTool", "form", "Form Tool", "Chèn form tool (dimple, louver, gân…) lên mặt",
                "Place a form tool (dimple, louver, rib…) on a face",
                "成形ツールの配置"),
            C("RIStamp", "form", "Stamp", "Dập nổi/lõm theo đường kín, không cần tool",
                "Emboss/deboss a closed curve without a tool file",
                "スタンプ（型不要の打出し）"),
            C("RIMakeFormTool", "form", "Make Form Tool", "Khối Rhino → form tool thư viện",
                "Rhino solid → library form tool",
                "ソリッドから成形ツール作成"),
            C("RIVent", "form", "Vent", "Cửa thoáng: biên, gân, spar, vùng lấp",
                "Vent: boundary, ribs, spars, fill areas",
                "ベント（通気口）"),
            C("RITabSlot", "form", "Tab and Slot", "Tab và slot khớp giữa hai mặt",
                "Matching tabs and slots between faces",
                "タブとスロット"),
            C("RILinearPattern", "form", "Linear Pattern", "Nhân feature theo đường thẳng (1–2 hướng)",
                "Linear pattern of features (1–2 directions)",
                "直線パターン"),
            C("RICircularPattern", "form", "Circular Pattern", "Nhân feature quanh trục",
                "Circular pattern of features",
                "円形パターン"),
            C("RIMirrorFeature", "form", "Mirror", "Đối xứng feature",
                "Mirror features",
                "フィーチャーのミラー"),
            C("RIMirrorBody", "form", "Mirror Body", "Chi tiết đối xứng (tay trái/phải) thành đối tượng mới",
                "Opposite-hand part as a new object",
                "対称部品（左右勝手）を新規作成"),

            // Flat pattern
            C("RIFlatten", "flat", "Flatten", "Bật/tắt hiển thị trải phẳng",
                "Toggle the flattened display",
                "展開表示の切替"),
            C("RIFlatPattern", "flat", "Flat Pattern", "Flat pattern ra đường cong 2D (layer 1.x)",
                "Flat pattern as 2D curves (1.x layers)",
                "展開図を2D曲線で出力"),
            C("RIFlatPatternSettings", "flat", "Flat Settings", "Mặt cố định, renvabex chú gập, thớ, notch, corner trim",
                "Fixed face, bend notes, grain, notches, corner trim",
                "展開設定（固定面・注記・目・ノッチ）"),
            C("RIExportFlatDxf", "flat", "Export DXF", "Xuất DXF 1:1 đã kiểm (preset CAM)",
                "Verified 1:1 DXF export (CAM presets)",
                "検証付きDXF出力"),
            C("RIUnfold", "flat", "Unfold", "Mở phẳng tạm các bend để vẽ qua vùng uốn",
                "Temporarily unfold bends to work across them",
                "一時展開（アンフォールド）"),
            C("RIFold", "flat", "Fold", "Gập lại các bend đã mở",
                "Refold unfolded bends",
                "再度曲げる（フォールド）"),
            C("RIPunchTable", "flat", "Punch Table", "Bảng punch (vị trí form tool trên flat)",
                "Punch table (form tool positions on the flat)",
                "パンチテーブル"),

            // Feature tree
            C("RIFeatures", "tree", "Features", "In cây feature và trạng thái",
                "Print the feature tree and status",
                "フィーチャーツリー表示"),
            C("RIEditFeature", "tree", "Edit Feature", "Sửa tham số feature",
                "Edit feature parameters",
                "フィーチャー編集"),
            C("RISuppress", "tree", "Suppress", "Tạm tắt feature (và con)",
                "Suppress a feature (and children)",
                "抑制"),
            C("RIUnsuppress", "tree", "Unsuppress", "Bật lại feature (và cha)",
                "Unsuppress a feature (and parents)",
                "抑制解除"),
            C("RIDeleteFeature", "tree", "Delete Feature", "Xoá feature",
                "Delete a feature",
                "フィーチャー削除"),
            C("RIRenameFeature", "tree", "Rename", "Đổi tên feature",
                "Rename a feature",
                "名前変更"),
            C("RIMoveFeature", "tree", "Reorder", "Đổi thứ tự feature (kiểm phụ thuộc)",
                "Reorder a feature (dependencies checked)",
                "順序変更"),
            C("RIRollback", "tree", "Rollback", "Đặt thanh rollback",
                "Move the rollback bar",
                "ロールバック"),

            // Sheet metal tools
            C("RIUnfoldSolid", "smtool", "Unfold 3D", "Trải phẳng khối tấm 3D bất kỳ",
                "Unfold any 3D sheet solid",
                "3D板金ソリッド展開"),
            C("RIProfileUnfold", "smtool", "Unfold 2D", "Chiều dài phôi tiết diện gập",
                "Blank length of a bent profile",
                "断面展開長"),
            C("RIBendCalc", "smtool", "Bend Calc", "Tính BA/BD/K, cối V, lực chấn, đàn hồi",
                "BA/BD/K, die V, tonnage, springback",
                "曲げ計算（BA/BD/K・V幅・荷重）"),
            C("RIBendMark", "smtool", "Bend Mark", "Gán hướng/góc/R/thứ tự đường gập",
                "Assign up/down, angle, radius, sequence to bend lines",
                "曲げ線設定"),
            C("RIPerforate", "smtool", "Perforate", "Đục lỗ lưới trong biên",
                "Hole grid inside a boundary",
                "パンチング"),
            C("RIPartMass", "smtool", "Mass", "Khối lượng, diện tích sơn, trọng tâm, giá",
                "Mass, paint area, centre of gravity, cost",
                "質量・塗装面積・重心"),
            C("RISmBlank", "smtool", "Blank (Stamping)", "Phôi dập (inverse FEM)",
                "Stamping blank (inverse FEM)",
                "プレスブランク（逆解析）"),
            C("RITubeDraw", "smtool", "Tube Draw", "Bản vẽ 2D ống uốn",
                "2D drawings of bent tubes",
                "曲げパイプ図"),

            // Assembly
            C("RIInsertComponent", "asm", "Insert Component", "Chèn component (file hoặc đối tượng chọn)",
                "Insert a component (file or selection)",
                "コンポーネント挿入"),
            C("RIMate", "asm", "Mate", "Ràng buộc lắp ghép (16 loại + Slot/Path/Cam)",
                "Mate (16 types + Slot/Path/Cam)",
                "合致（16種＋スロット・パス・カム）"),
            C("RIMateEdit", "asm", "Edit Mates", "Sửa/suppress/xoá mate",
                "Edit, suppress or delete mates",
                "合致の編集"),
            C("RISolveAssembly", "asm", "Solve", "Giải lại mate, báo DOF",
                "Re-solve mates, report DOF",
                "合致再計算・自由度"),
            C("RIDrag", "asm", "Drag", "Kéo component theo ràng buộc",
                "Drag a component within its mates",
                "コンポーネントのドラッグ"),
            C("RIFix", "asm", "Fix", "Cố định component",
                "Fix a component",
                "固定"),
            C("RIFloat", "asm", "Float", "Thả tự do component",
                "Float a component",
                "フロート"),
            C("RIComponentPattern", "asm", "Component Pattern", "Nhân component thẳng/tròn",
                "Linear/circular component pattern",
                "コンポーネントパターン"),
            C("RIMirrorComponents", "asm", "Mirror Components", "Đối xứng component (copy / tay ngược)",
                "Mirror components (copy / opposite hand)",
                "コンポーネントのミラー"),
            C("RIExplodeStep", "asm", "Explode Step", "Thêm bước nổ",
                "Add an explode step",
                "分解ステップ追加"),
            C("RIExplode", "asm", "Explode", "Hiện trạng thái nổ",
                "Show the exploded view",
                "分解表示"),
            C("RICollapse", "asm", "Collapse", "Thu về trạng thái lắp",
                "Collapse the exploded view",
                "分解解除"),
            C("RIInterference", "asm", "Interference", "Kiểm giao nhau giữa component",
                "Interference detection",
                "干渉チェック"),
            C("RIMassProperties", "asm", "Mass Properties", "Khối lượng / trọng tâm assembly",
                "Assembly mass properties",
                "質量特性"),
            C("RIBom", "asm", "BOM", "BOM assembly + CSV",
                "Assembly BOM + CSV",
                "部品表（CSV）"),
            C("RISuppressComponent", "asm", "Suppress Component", "Suppress / bỏ suppress component (ẩn, không giải, không vào BOM)",
                "Suppress / unsuppress components (hidden, not solved, not in the BOM)",
                "コンポーネント抑制／解除（非表示・非解析・BOM 除外）"),
            C("RIHideComponent", "asm", "Hide Component", "Ẩn / hiện component (vẫn giải, vẫn vào BOM)",
                "Hide / show components (still solved and in the BOM)",
                "コンポーネント非表示／表示（解析・BOM は維持）"),
            C("RIHardware", "asm", "Hardware", "Phụ kiện JIS lên lỗ: bu-lông, vít, đai ốc, long đen, đai ốc / vít ép (tự chọn cỡ, chiều dài, mate)",
                "JIS hardware into a hole: bolts, screws, nuts, washers, press nuts / studs (auto size, length, mates)",
                "JIS締結部品を穴に挿入（ボルト・ねじ・ナット・座金・圧入ナット／スタッド、サイズ・長さ自動、合致）"),
            C("RIAssemblyTree", "asm", "Tree", "Cây component và mate",
                "Component and mate tree",
                "アセンブリツリー"),

            // Drawing
            C("RINewSheet", "drw", "New Sheet", "Trang mới có khung và khung tên",
                "New sheet with border and title block",
                "新規シート（枠・表題欄）"),
            C("RIStandardViews", "drw", "Standard Views", "3 hình chiếu + isometric (view sống) lên trang hiện có; chi tiết JaldaTec / assembly",
                "Three projected views + isometric (live views) on the current sheet; JaldaTec parts / assemblies",
                "現在のシートに標準3面図＋等角図（ライブビュー、RITool部品・アセンブリ）"),
            C("RIProjectedView", "drw", "Projected View", "Hình chiếu phụ từ khung chi tiết cha (theo góc chiếu của trang)",
                "Projected view from a parent detail (sheet projection method)",
                "投影図（親ビューから、シートの投影法）"),
            C("RIAuxiliaryView", "drw", "Auxiliary View", "Hình chiếu phụ trợ vuông góc một cạnh xiên",
                "Auxiliary view normal to an inclined edge",
                "補助投影図（傾斜エッジに垂直）"),
            C("RIModelItems", "drw", "Model Items", "Kích thước góc gập + chiều dài flange từ tham số feature",
                "Bend angle and flange length dimensions from feature parameters",
                "モデルアイテム（曲げ角度・フランジ長さ）"),
            C("RIFlatPatternView", "drw", "Flat View", "View flat pattern có renvabex chú gập",
                "Flat pattern view with bend notes",
                "展開図ビュー"),
            C("RISectionView", "drw", "Section View", "Mặt cắt có gạch",
                "Section view with hatch",
                "断面図"),
            C("RIGdt", "drw", "GD&T", "Khung dung sai hình học (ISO 1101) có kiểm quy tắc",
                "Geometric tolerance frame (ISO 1101) with rule checks",
                "幾何公差記入枠（ISO 1101、規則チェック付き）"),
            C("RIDatum", "drw", "Datum", "Ký hiệu chuẩn (ISO 5459)",
                "Datum feature symbol (ISO 5459)",
                "データム記号（ISO 5459）"),
            C("RISurfaceFinish", "drw", "Surface Finish", "Dấu nhám bề mặt Ra (ISO 1302)",
                "Surface finish symbol Ra (ISO 1302)",
                "表面性状記号 Ra（ISO 1302）"),
            C("RILinkedNote", "drw", "Linked Note", "Renvabex chú liên kết thuộc tính ($PRP tài liệu, $PRPSHEET chi tiết)",
                "Property-linked note ($PRP document, $PRPSHEET part)",
                "プロパティリンク注記（$PRP 図面、$PRPSHEET 部品）"),
            C("RIDetailView", "drw", "Detail View", "View chi tiết phóng to",
                "Enlarged detail view",
                "詳細図"),
            C("RIBrokenView", "drw", "Broken View", "View cắt ngắn",
                "Broken (shortened) view",
                "破断図"),
            C("RIDrawingTable", "drw", "Table", "Bảng BOM (assembly) / Bend / Punch / Hole / Cut list / Revision của chi tiết JaldaTec",
                "BOM (assembly) / Bend / Punch / Hole / Cut list / Revision table of JaldaTec parts",
                "表（アセンブリ部品表・曲げ・穴 等、RITool部品）"),
            C("RIAutoDimension", "drw", "Auto Dimension", "Kích thước tự động cho flat view",
                "Automatic dimensions for a flat view",
                "自動寸法"),
            C("RIAutoBalloon", "drw", "Auto Balloon", "Balloon tự động cho component assembly thấy trong một view, số theo BOM",
                "Automatic balloons for the assembly components shown in a view, numbered by the BOM",
                "ビュー内のアセンブリ部品に自動バルーン（部品表の番号）"),
            C("RIAutoWeldSymbols", "drw", "Auto Weld Symbols", "Ký hiệu hàn tự động từ Welded Corner trên một view",
                "Automatic weld symbols from Welded Corners in a view",
                "溶接コーナーから溶接記号を自動配置"),
            C("RIRevision", "drw", "Revision", "Thêm dòng sửa đổi",
                "Add a revision",
                "改訂追加"),
            C("RIUpdateViews", "drw", "Update Views", "Cập nhật view/bảng theo mô hình",
                "Update views and tables from the model",
                "ビュー更新"),
            C("RIExportPdf", "drw", "Export PDF", "Xuất PDF vector",
                "Vector PDF export",
                "PDF出力"),
            C("RIExportSheetDxf", "drw", "Export Sheet DXF", "Xuất trang ra DXF / DWG tỉ lệ 1:1 (view chiếu thành nét 2D)",
                "Export sheets to DXF / DWG at 1:1 (views as 2D lines)",
                "シートをDXF / DWGへ1:1出力（ビューを2D線に）"),
            C("RIReleasePart", "drw", "Release Part", "Phát hành chi tiết tôn tấm JaldaTec: trang bản vẽ + PDF + DXF + cut list + zip",
                "Release JaldaTec sheet-metal parts: drawing page + PDF + DXF + cut list + zip",
                "RITool板金部品の出図: 図面＋PDF＋DXF＋カットリスト＋zip"),
            C("RIReleaseAssembly", "drw", "Release Assembly", "Phát hành assembly: trang tổng + trang từng chi tiết + PDF + DXF + BOM + zip",
                "Release an assembly: overview + part pages + PDF + DXF + BOM + zip",
                "組立出図: 組立図＋部品図＋PDF＋DXF＋BOM＋zip"),

            // Shop drawing
            C("RIShopAutoSheet", "shop", "Auto Sheet", "Bản vẽ một nút cho khối tự do / cụm (không cần chi tiết JaldaTec): hình chiếu, khung tên, BOM, balloon, kích thước lỗ",
                "One-click drawing for free solids / clusters (no JaldaTec part needed): views, title block, BOM, balloons, hole dimensions",
                "自由形状・集合のワンクリック図面（RITool部品不要）：投影図・表題欄・部品表・バルーン・穴寸法"),
            C("RIShopViews", "shop", "3 Views", "3 hình chiếu khối tự do: nét Make2D hoặc trang in mới tự chọn tỉ lệ",
                "Three views of free solids: Make2D curves or a new auto-scaled layout",
                "自由形状の3面図：Make2D線または自動縮尺の新規レイアウト"),
            C("RIHoleDims", "shop", "Hole Dims", "Kích thước + bảng lỗ",
                "Hole dimensions + hole table",
                "穴寸法・穴表"),
            C("RIChainDim", "shop", "Chain Dim", "Kích thước chuỗi / toạ độ",
                "Chain / ordinate dimensions",
                "直列・座標寸法"),
            C("RIShopPartInfo", "shop", "Part Info Tag", "Gán mã, vật liệu, bề dày, số lượng, bề mặt cho mọi vật; đánh mã hàng loạt, sao từ chi tiết khác",
                "Assign number, material, thickness, quantity, finish to any object; batch numbering, copy from another part",
                "任意の物体に品番・材質・板厚・数量・表面処理を設定（一括採番・コピー）"),
            C("RIShopBalloon", "shop", "Balloon", "Balloon cho khối tự do / block theo mã hoặc hình dạng, model hoặc trang, kèm số lượng",
                "Balloons for free solids / blocks by part number or shape, model or layout, with quantity",
                "自由形状・ブロックに品番または形状でバルーン（モデル・レイアウト、数量付き）"),
            C("RIShopBom", "shop", "BOM Table", "Bảng BOM từ thuộc tính của mọi vật (cả block): chọn cột, bảng đặt tôn, CSV / Excel",
                "BOM from the attributes of any object (blocks too): column choice, stock order table, CSV / Excel",
                "任意の物体（ブロック含む）の属性から部品表：列選択・材料手配表・CSV/Excel"),
            C("RITitleBlock", "shop", "Title Block", "Khung tên theo catalog",
                "Title block from the catalog",
                "表題欄"),
            C("RIWeldSymbol", "shop", "Weld Symbol", "Ký hiệu hàn ISO 2553 / AWS",
                "Weld symbol ISO 2553 / AWS",
                "溶接記号"),

            // Cut prep
            C("RICutCheck", "cut", "Cut Check", "Kiểm biên cắt (hở, trùng, tự cắt)",
                "Check cut contours (gaps, overlaps, self-intersections)",
                "切断輪郭チェック"),
            C("RIToArcs", "cut", "To Arcs", "Spline → cung + đoạn thẳng",
                "Splines → arcs and lines",
                "円弧化"),
            C("RICutOrder", "cut", "Cut Order", "Thứ tự cắt, tránh nhiệt, micro-joint",
                "Cut order, heat avoidance, micro-joints",
                "切断順序・マイクロジョイント"),
            C("RICutCost", "cut", "Cut Cost", "Thời gian và giá cắt",
                "Cutting time and cost",
                "切断時間・見積"),
            C("RIDxfParts", "cut", "DXF Parts", "Mỗi chi tiết một DXF + manifest",
                "One DXF per part + manifest",
                "部品別DXF"),
            C("RINesting", "cut", "Nesting", "Xếp phôi trên tấm",
                "Nest parts on sheets",
                "ネスティング"),

            // Model check
            C("RIAudit", "check", "Audit", "Kiểm hồ sơ chi tiết",
                "Audit part data",
                "部品データ監査"),
            C("RIClash", "check", "Clash", "Va chạm giữa các khối",
                "Clash between solids",
                "干渉（ソリッド）"),
            C("RIDraftCheck", "check", "Draft", "Góc thoát khuôn",
                "Draft angle analysis",
                "抜き勾配"),
            C("RIThicknessCheck", "check", "Thickness", "Bề dày thành",
                "Wall thickness analysis",
                "肉厚解析"),
            C("RIDeviation", "check", "Deviation", "Sai lệch scan so với CAD",
                "Scan vs CAD deviation",
                "偏差（スキャン対CAD）"),

            // BOM & parts
            C("RIBomManager", "bom", "BOM Manager", "Cửa sổ quản lý BOM",
                "BOM manager window",
                "BOM マネージャー"),

            // Import
            C("RIImportAi", "import", "Illustrator", "Nhập Illustrator .ai/.eps",
                "Import Illustrator .ai/.eps",
                "Illustrator 取込"),
            C("RIImportCdr", "import", "CorelDRAW", "Nhập CorelDRAW .cdr",
                "Import CorelDRAW .cdr",
                "CorelDRAW 取込"),
            C("RIImageCnc", "import", "Image CNC", "Ảnh → tấm đục lỗ",
                "Image → perforated panel",
                "画像→パンチングパネル"),
            C("RIImportIfc", "import", "IFC", "Nhập IFC thành mesh",
                "Import IFC as meshes",
                "IFC 取込"),

            // System
            C("RIProfile", "sys", "Shop Profile", "Profile xưởng (bảng gập)",
                "Shop profile (bend tables)",
                "工場プロファイル"),
            C("RIBendRules", "sys", "Bend Rules", "Nhật ký tra luật bảng gập cho từng bend của chi tiết",
                "Shop bend-rule trace for each bend of a part",
                "部品の各曲げのルール照合ログ"),
            C("RIPerfReport", "sys", "Perf Report", "Bảng thời gian đo của các phần JaldaTec (bật/tắt đo, xoá, renvabex log)",
                "Timing report for every JaldaTec part (turn timing on/off, reset, write to log)",
                "JaldaTec 各部の処理時間レポート（計測オン/オフ・リセット・ログ出力）"),
            C("RIHelp", "sys", "Help", "Danh sách lệnh và trợ giúp",
                "Command list and help",
                "コマンド一覧・ヘルプ"),
            C("RILanguage", "sys", "Language", "Ngôn ngữ giao diện",
                "Interface language",
                "表示言語"),
        });
    }
}
