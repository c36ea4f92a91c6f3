/*
 * Maps sheet-metal diagnostic codes such as "SM-E100" to text in three languages, Vietnamese,
 * English and Japanese, held as tuples. Codes holds a short title for each code. Hints holds a
 * longer remedy for a subset of codes. Hint reads the remedy for a code in one language. Display
 * turns a message the caller already has into a label built from the title, with the caller's
 * message in parentheses. Both tables are built once by the static initializer and are only read
 * afterwards, so the methods share no changing state and can be called in any order.
 */
using System.Collections.Generic;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Static holder with no instances. Both tables are exposed as IReadOnlyDictionary, which offers
/// callers only lookups and no add or remove members. Keys are looked up with the default string
/// comparer, which is ordinal and case-sensitive. For example, "sm-e100" or "SM-E100 " with a
/// trailing space misses even though "SM-E100" is present. Anything that builds a code must produce
/// exactly the upper-case "SM-" form used in the keys.
/// </summary>
public static class SmMessageCatalog
{
    /// <summary>
    /// 오류 코드마다 붙는 "원인+해결" 안내문(3 언어). 문법: code = (vi, en, ja).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Vi, string En, string Ja)> Hints = new Dictionary<string, (string, string, string)>
    {
        // Each value must keep the Vi, En, Ja order, because Hint reads the tuple fields by the
        // names declared on the field type (h.Ja, h.En, h.Vi), and those names map to positions.
        // Swapping two strings here silently shows the wrong language. Entries use indexer
        // assignment rather than Add-style braces. A key written a second time in this initializer
        // replaces the earlier value instead of throwing, so the last entry for a key is the one
        // Hint returns. Names such as RIBendRules, RIRegen or RIGauge are plain text here and are
        // not looked up or checked by this class.
        ["SM-E010"] = ("Cạnh / mặt mà feature tham chiếu không còn (feature trước bị sửa hoặc xoá). Mở form của feature, dùng \"Chọn lại\" cạnh.",
            "The edge / face the feature refers to is gone (an earlier feature was edited or deleted). Open the feature form and use \"Pick again\".",
            "フィーチャーが参照するエッジ/面がありません（前のフィーチャーが変更・削除されました）。フォームの「選び直す」を使ってください。"),
        ["SM-E100"] = ("Vẽ lại biên kín, không tự cắt, diện tích khác 0.",
            "Redraw a closed, non-self-intersecting outline with a non-zero area.",
            "面積のある、閉じた自己交差のない輪郭を描き直してください。"),
        ["SM-E102"] = ("Dời lỗ vào trong biên tấm hoặc mở rộng tấm.",
            "Move the hole inside the outline or enlarge the plate.",
            "穴を輪郭の内側へ移動するか、板を広げてください。"),
        ["SM-E111"] = ("Tăng bán kính cung ≥ bề dày, hoặc giảm bề dày.",
            "Make the arc radius at least the thickness, or reduce the thickness.",
            "円弧半径を板厚以上にするか、板厚を減らしてください。"),
        ["SM-W123"] = ("Giảm chiều dài flange, đổi Position / góc, hoặc thêm relief để các vách không đâm vào nhau.",
            "Shorten the flange, change Position / angle, or add relief so the walls do not collide.",
            "フランジを短くする、Position/角度を変える、またはリリーフを追加して壁同士の干渉をなくしてください。"),
        ["SM-W124"] = ("Giảm chiều dài hoặc đổi góc của vách gây cắt nhau (xem cặp vách trong thông báo).",
            "Shorten or re-angle the colliding walls (the message names the pair).",
            "干渉している壁（メッセージに記載）を短くするか角度を変えてください。"),
        ["SM-E150"] = ("Kiểm bảng gập / K-factor của vật liệu và bề dày (RIBendRules).",
            "Check the bend table / K-factor for this material and thickness (RIBendRules).",
            "この材料と板厚の曲げ表/K 係数を確認してください (RIBendRules)。"),
        ["SM-E201"] = ("Tăng chiều dài flange (tối thiểu khoảng bán kính + bề dày).",
            "Make the flange longer (at least about radius + thickness).",
            "フランジを長くしてください（目安: 半径＋板厚以上）。"),
        ["SM-E202"] = ("Chọn cạnh thẳng ở biên ngoài, chưa có bend và không thuộc lỗ.",
            "Pick a straight outer edge that has no bend and is not on a hole.",
            "曲げがなく穴にも属さない、外周の直線エッジを選んでください。"),
        ["SM-E203"] = ("Chọn vị trí flange khác (Material Inside / Bend from Virtual Sharp) hoặc gập từ 90° trở lên.",
            "Choose another flange position (Material Inside / Bend from Virtual Sharp) or bend 90° or more.",
            "別のフランジ位置（Material Inside / Bend from Virtual Sharp）を選ぶか、90° 以上で曲げてください。"),
        ["SM-E220"] = ("Tiết diện bắt đầu tại (0, 0), mỗi đoạn dài > 0, đoạn đầu rời mặt tấm, hai đoạn liền nhau không thẳng hàng.",
            "Start the profile at (0, 0); every segment longer than 0, the first one leaving the sheet, no two consecutive segments collinear.",
            "断面は (0, 0) から始め、各線分は長さ > 0、最初の線分は板面から離れ、隣り合う線分を一直線にしないでください。"),
        ["SM-E204"] = ("Nhập góc trong khoảng 0–180°.", "Enter an angle between 0 and 180°.",
            "0〜180° の角度を入力してください。"),
        ["SM-E206"] = ("Giảm lùi đầu / cuối (StartOffset, EndOffset).",
            "Reduce the start / end offsets (StartOffset, EndOffset).",
            "開始/終了オフセット (StartOffset, EndOffset) を小さくしてください。"),
        ["SM-E210"] = ("Dời đường uốn để không cắt qua bend có sẵn, hoặc Unfold bend đó trước.",
            "Move the bend line so it does not cross an existing bend, or unfold that bend first.",
            "既存の曲げを横切らないよう曲げ線を移動するか、先にその曲げを展開してください。"),
        ["SM-E213"] = ("Tổng lùi đầu + cuối phải nhỏ hơn chiều dài cạnh.",
            "Start + end offsets must be shorter than the edge.",
            "開始＋終了オフセットはエッジ長より短くしてください。"),
        ["SM-E231"] = ("Thu nhỏ biên dạng cắt — cut đang xoá hết một mặt.",
            "Shrink the cut profile — it removes a whole face.",
            "カット形状を小さくしてください — 面全体が削除されます。"),
        ["SM-E232"] = ("Đổi biên dạng để mặt còn liền một mảnh.",
            "Change the profile so the face stays in one piece.",
            "面が一体のまま残るよう形状を変えてください。"),
        ["SM-E233"] = ("Cắt trên flat (Direction=Unfold) hoặc không cắt ngang hết vùng uốn.",
            "Cut on the flat (Direction=Unfold) or do not cut across the whole bend.",
            "展開状態でカット (Direction=Unfold) するか、曲げ全体を横切らないでください。"),
        ["SM-E250"] = ("Dời form tool khỏi vùng uốn (cách ≥ bán kính + bề dày).",
            "Move the form tool away from the bend (at least radius + thickness).",
            "成形ツールを曲げから離してください（半径＋板厚以上）。"),
        ["SM-E252"] = ("Dời form tool vào trong mặt, tránh lỗ.",
            "Move the form tool inside the face, clear of holes.",
            "成形ツールを面の内側、穴から離れた位置へ移動してください。"),
        ["SM-W020"] = ("Chọn bán kính có trong bảng gauge hoặc đổi gauge.",
            "Pick a radius from the gauge table or change the gauge.",
            "ゲージ表にある半径を選ぶか、ゲージを変更してください。"),
        ["SM-W025"] = ("Kiểm vật liệu và bề dày có trong bảng xưởng (RIBendRules), thêm bảng gập (RIProfile) hoặc chọn chế độ nhanh có chủ đích.",
            "Check the material and thickness exist in the shop table (RIBendRules), add a bend table (RIProfile) or choose quick mode on purpose.",
            "材質と板厚が工場の表にあるか確認 (RIBendRules)、曲げ表を追加 (RIProfile)、または意図してクイックモードを選択してください。"),
        ["SM-W026"] = ("Kiểm giá trị BD / bảng gập của bend này, hoặc tăng bán kính trong.",
            "Check the BD value / bend table for this bend, or increase the inside radius.",
            "この曲げの BD 値／曲げ表を確認するか、内側半径を大きくしてください。"),
        ["SM-W027"] = ("Kiểm phôi theo profile hiện hành rồi chạy RIRegen để nhận profile mới (hoặc cài lại đúng profile cũ).",
            "Check the blank with the current profile, then run RIRegen to accept it (or reinstall the previous profile).",
            "現在のプロファイルで展開を確認し、RIRegen で受け入れてください（または以前のプロファイルを再インストール）。"),
        ["SM-W024"] = ("Đặt lại bề dày theo gauge (RIGauge) hoặc bỏ gauge.",
            "Reset the thickness from the gauge (RIGauge) or remove the gauge.",
            "ゲージ (RIGauge) から板厚を再設定するか、ゲージを外してください。"),
        ["SM-E310"] = ("Thêm Rip ở một cạnh của vòng uốn khép kín.", "Add a rip on one edge of the closed bend loop.", "閉じた曲げループの一辺にリップを追加してください。"),
        ["SM-W311"] = ("Kiểm góc / bán kính các bend trong vòng, hoặc thêm Rip ở một cạnh để mở vòng.",
            "Check the angles / radii of the bends in the loop, or add a rip on one edge to open it.",
            "ループ内の曲げ角度／半径を確認するか、一辺にリップを追加してループを開いてください。"),
        ["SM-W401"] = ("Kéo dài cánh, chọn cối V nhỏ hơn (thiết lập gập → Die V) hoặc gập trước rồi cắt.",
            "Lengthen the flange, choose a smaller V-die (bend settings → Die V) or bend first and cut afterwards.",
            "フランジを長くするか、より小さい V 溝を選ぶ（曲げ設定 → Die V）か、曲げてから切断してください。"),
        ["SM-W402"] = ("Tăng khoảng cách giữa hai đường gập hoặc dùng dao / cối đặc biệt (gập bậc).",
            "Increase the distance between the bends or use special tooling (offset / jog tooling).",
            "曲げ間の距離を広げるか、特殊金型（段曲げ型）を使用してください。"),
        ["SM-W403"] = ("Dời lỗ xa đường gập (≥ 2·t + r) hoặc cắt lỗ sau khi gập.", "Move the hole away from the bend (≥ 2·t + r) or cut it after bending.", "穴を曲げから離す（2·t + r 以上）か、曲げ後に加工してください。"),
        ["SM-W404"] = ("Tăng bán kính trong (thép ≥ 0.5·t, inox / nhôm ≥ t) hoặc dùng bảng gập của xưởng.",
            "Increase the inside radius (steel ≥ 0.5·t, stainless / aluminium ≥ t) or use the shop bend table.",
            "内側半径を大きくする（鋼 ≥ 0.5·t、ステンレス／アルミ ≥ t）か、工場の曲げ表を使用してください。"),
        ["SM-W405"] = ("Dời form tool xa đường gập (≥ 3·t + r) hoặc dập sau khi gập.",
            "Move the form tool away from the bend (≥ 3·t + r) or form after bending.",
            "成形ツールを曲げから離す（3·t + r 以上）か、曲げ後に成形してください。"),
        ["SM-W406"] = ("Dời form tool xa mép tấm (≥ 3·t).", "Move the form tool away from the sheet edge (≥ 3·t).", "成形ツールを板端から離してください（3·t 以上）。"),
        ["SM-W407"] = ("Chọn bán kính có trong luật gập của xưởng (RIProfile) hoặc thêm luật / dao cho bán kính này.",
            "Use a radius covered by the shop bend rules (RIProfile) or add a rule / tooling for this radius.",
            "工場の曲げ規則にある半径を使うか（RIProfile）、この半径の規則・金型を追加してください。"),
        ["SM-W124"] = ("Tăng bán kính, rút ngắn flange đối diện hoặc thêm relief để vùng uốn không đâm vào vách khác.",
            "Increase the radius, shorten the opposite flange or add a relief so the bend region does not hit another wall.",
            "半径を大きくする、対向フランジを短くする、またはリリーフを追加して曲げ部が他の壁に当たらないようにしてください。"),
        ["SM-W321"] = ("Thêm relief / rip hoặc đổi mặt cố định để phôi không đè lên nhau.",
            "Add relief / a rip or change the fixed face so the blank does not overlap itself.",
            "リリーフ/リップを追加するか固定面を変更して、展開が重ならないようにしてください。"),
        ["SM-W330"] = ("Thêm Corner Relief ở góc (RICornerRelief).", "Add a corner relief at the corner (RICornerRelief).", "コーナーにコーナーリリーフを追加してください (RICornerRelief)。"),
        ["SM-W340"] = ("Bật relief cho flange (option Relief) hoặc làm flange rộng hơn.",
            "Turn on relief for the flange (Relief option) or make the flange wider.",
            "フランジのリリーフ (Relief オプション) を有効にするか、フランジを広くしてください。"),
    };

    /// <summary>코드에 대한 안내문. lang=vi/en/ja. 모르는 코드면 빈 문자열.</summary>
    public static string Hint(string code, string lang)
    {
        // The lookup uses code ?? "" because Dictionary.TryGetValue throws ArgumentNullException
        // for a null key. A null code is therefore treated like any code that is not in the table.
        // The lookup is exact. "SM-E100" finds its entry, but a code that only appears in Codes
        // and has no entry here also misses. For example, "SM-E101" has a title in Codes but no
        // remedy, so the result for it is empty.
        if (!Hints.TryGetValue(code ?? "", out var h))
        {
            // An unknown, null or hint-less code gives an empty string rather than null. Callers
            // can therefore append the result or test it with string.IsNullOrEmpty without a null
            // check. For example, Hint("SM-E999", "en") returns "", and so does Hint(null, "ja").
            // The language argument is not examined on this path, so even an unrecognised language
            // tag returns "" for an unknown code.
            return "";
        }

        // The language match is exact and case-sensitive: only "ja" picks Japanese and only "en"
        // picks English. Every other value falls through to Vietnamese, including "vi", null,
        // "EN", "en-US" and "fr". For example, Hint("SM-E204", "en") returns "Enter an angle
        // between 0 and 180°", while Hint("SM-E204", "de") returns the Vietnamese sentence.
        // Display falls back the other way, to English, for tags it does not recognise. The same
        // tag can therefore produce a Vietnamese hint beside an English title.
        return lang switch
        {
            "ja" => h.Ja,
            "en" => h.En,
            _ => h.Vi,
        };
    }
    /// <summary>
    /// 코드 → (베트남어, 영어, 일본어).
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Vi, string En, string Ja)> Codes
        = new Dictionary<string, (string Vi, string En, string Ja)>
    {
        // Codes holds the short titles that Display uses. It covers more codes than Hints, and
        // every key in Hints also appears here, so any code with a remedy also has a title. The
        // inline section comments group entries by area, such as shape checks, cuts, form tools,
        // recognition and flat pattern. They do not affect lookup order, which is by key only. The
        // same tuple order and the same last-write-wins indexer rule apply as in Hints. A new code
        // needs a title added here before Display can localise it.
        ["SM-E010"] = ("Tham chiếu topology mất", "Topology reference lost", "トポロジ参照が見つかりません"),

        // 형상 검증
        ["SM-E100"] = ("Biên base flange không kín / diện tích 0", "Base flange boundary not closed / zero area", "ベースフランジ境界が閉じていない／面積ゼロ"),
        ["SM-E101"] = ("Lofted bend phải là feature đầu", "Lofted bend must be the first feature", "ロフト曲げは最初のフィーチャーである必要があります"),
        ["SM-E102"] = ("Lỗ nằm ngoài biên", "Hole outside the boundary", "穴が境界の外にあります"),
        ["SM-E103"] = ("Profile thiếu điểm", "Profile has too few points", "断面の点が不足しています"),
        ["SM-E104"] = ("Chiều sâu base flange phải > 0", "Base flange depth must be > 0", "ベースフランジの奥行きは 0 より大きくしてください"),
        ["SM-E105"] = ("Profile có đoạn dài 0", "Profile has a zero-length segment", "断面に長さ 0 の線分があります"),
        ["SM-E106"] = ("Hai đoạn profile thẳng hàng", "Two profile segments are collinear", "断面の2線分が一直線です"),
        ["SM-E107"] = ("Profile gập ngược 180°", "Profile folds back 180°", "断面が 180° 折り返しています"),
        ["SM-E108"] = ("Cung ở đầu/cuối profile hoặc hai cung liền nhau", "Arc at a profile end or two consecutive arcs", "断面の端に円弧、または円弧が連続しています"),
        ["SM-E109"] = ("Cung không tiếp tuyến với đoạn thẳng kề", "Arc not tangent to the adjacent lines", "円弧が隣接線分に接していません"),
        ["SM-E110"] = ("Bề dày phải > 0", "Thickness must be > 0", "板厚は 0 より大きくしてください"),
        ["SM-E111"] = ("Bán kính cung nhỏ hơn chiều dày (bán kính trong âm)", "Arc radius below the thickness (negative inside radius)", "円弧半径が板厚未満（内側半径が負）"),

        ["SM-W123"] = ("Panel xuyên vào panel khác khi gập", "A panel penetrates another panel when folded", "折り曲げ時にパネルが他のパネルに貫入しています"),
        ["SM-W124"] = ("Vùng uốn xuyên vào panel khác khi gập", "A bend region penetrates another panel when folded", "折り曲げ時に曲げ部が他のパネルに貫入しています"),
        ["SM-W124"] = ("Vách / vùng uốn đâm xuyên nhau (hình gập tự cắt)", "Walls / bends intersect each other (folded body self-intersects)", "壁／曲げ部が互いに交差（曲げ形状が自己交差）"),

        // 벤드 계산
        ["SM-E150"] = ("Không tính được bend allowance", "Bend allowance cannot be computed", "曲げ伸び値を計算できません"),
        ["SM-E201"] = ("Flange / đoạn quá ngắn", "Flange or segment too short", "フランジまたは線分が短すぎます"),
        ["SM-E202"] = ("Cạnh không hợp lệ (đã có bend / thuộc lỗ)", "Invalid edge (already bent / on a hole)", "無効なエッジ（曲げ済み／穴上）"),
        ["SM-E203"] = ("Tangent to Bend chỉ cho góc từ 90°", "Tangent to Bend needs an angle of 90° or more", "Tangent to Bend は 90° 以上の角度のみ"),
        ["SM-E204"] = ("Góc uốn phải trong (0, 180)", "Bend angle must be within (0, 180)", "曲げ角度は (0, 180) の範囲で指定してください"),
        ["SM-E205"] = ("Chưa hỗ trợ trên cạnh cong", "Not supported on curved edges", "曲線エッジには未対応です"),
        ["SM-E206"] = ("Lùi cạnh làm panel suy biến", "Edge setback degenerates the panel", "エッジ後退でパネルが縮退します"),
        ["SM-E207"] = ("Cạnh kề là cung — chưa hỗ trợ lùi cạnh", "Adjacent arc edge — setback not supported", "隣接エッジが円弧 — 後退は未対応です"),
        ["SM-E208"] = ("Góc chưa hỗ trợ", "Corner configuration not supported", "このコーナー形状は未対応です"),
        ["SM-E209"] = ("Flange kề bị cắt hết chiều rộng", "Adjacent flange cut away completely", "隣接フランジが全幅で切除されます"),
        ["SM-E210"] = ("Đường uốn cắt qua bend có sẵn", "Bend line crosses an existing bend", "曲げ線が既存の曲げを横切っています"),
        ["SM-E211"] = ("Kiểu hem chưa hỗ trợ", "Hem type not supported", "このヘミング形状は未対応です"),
        ["SM-E212"] = ("Hem mở cần khe > 0", "Open hem needs a gap > 0", "開きヘミングは隙間 > 0 が必要です"),
        ["SM-E213"] = ("Offset đầu/cuối flange không hợp lệ", "Invalid flange start/end offset", "フランジ端オフセットが不正です"),
        ["SM-E214"] = ("Bề rộng relief phải > 0", "Relief width must be > 0", "リリーフ幅は 0 より大きくしてください"),
        ["SM-E215"] = ("Relief làm panel suy biến", "Relief degenerates the panel", "リリーフでパネルが縮退します"),
        ["SM-E216"] = ("Đường uốn không chia panel thành hai phần", "Bend line does not split the panel in two", "曲げ線がパネルを2つに分割しません"),
        ["SM-E217"] = ("Jog quá thấp cho góc/bán kính", "Jog too low for the angle/radius", "ジョグが角度・半径に対して低すぎます"),
        ["SM-E218"] = ("Cạnh cong cắt qua vùng chèn vật liệu của jog", "Curved edge crosses the jog material insert", "曲線エッジがジョグの材料追加部を横切ります"),
        ["SM-E219"] = ("Miter flange không hợp lệ", "Invalid miter flange", "マイターフランジが不正です"),
        ["SM-E223"] = ("Mặt đích jog không song song panel", "Jog target surface is not parallel to the panel", "ジョグの目標面がパネルと平行ではありません"),
        ["SM-E222"] = ("Điểm Up To Vertex nằm sai phía", "Up To Vertex point is on the wrong side", "頂点指定の点が反対側にあります"),
        ["SM-E220"] = ("Tiết diện swept flange không hợp lệ", "Invalid swept flange profile", "スイープフランジの断面が不正です"),
        ["SM-E221"] = ("Profile flange không khớp cạnh", "Flange profile does not fit the edge", "フランジ形状がエッジに合いません"),

        // Cut
        ["SM-E230"] = ("Không tìm thấy mặt neo", "Anchor face not found", "基準面が見つかりません"),
        ["SM-E231"] = ("Cut xoá toàn bộ một mặt", "Cut removes a whole face", "カットで面全体が削除されます"),
        ["SM-E232"] = ("Cut tách mặt thành mảnh rời", "Cut splits a face into pieces", "カットで面が分離します"),
        ["SM-E233"] = ("Cut cắt đứt vùng uốn", "Cut severs a bend region", "カットで曲げ部が切断されます"),
        ["SM-E235"] = ("Cut chiếu thẳng chỉ hỗ trợ ThroughAll", "Projected cut supports Through All only", "投影カットは貫通のみ対応"),
        ["SM-E237"] = ("Biên dạng cut không hợp lệ", "Invalid cut profile", "カット形状が不正です"),
        ["SM-E238"] = ("Cỡ lỗ không hợp lệ", "Invalid hole size", "穴サイズが不正です"),

        // Unfold / folding
        ["SM-E240"] = ("Chưa có bend để unfold", "No bends to unfold", "展開する曲げがありません"),
        ["SM-E242"] = ("Không có bend đang unfold", "No unfolded bends to fold", "再度曲げる展開中の曲げがありません"),

        // Form tools
        ["SM-E250"] = ("Form tool cắt qua bend", "Form tool crosses a bend", "成形ツールが曲げを横切ります"),
        ["SM-E252"] = ("Form tool ra ngoài mặt / đè lỗ", "Form tool outside the face / over a hole", "成形ツールが面外または穴に重なります"),
        ["SM-E253"] = ("Form tool thiếu dữ liệu", "Form tool data incomplete", "成形ツールのデータが不足しています"),
        ["SM-E255"] = ("Hai form tool chồng nhau", "Two form tools overlap", "成形ツールが重なっています"),
        ["SM-E257"] = ("Vent không hợp lệ", "Invalid vent", "ベントが不正です"),
        ["SM-E258"] = ("Cross-break không hợp lệ", "Invalid cross break", "クロスブレークが不正です"),
        ["SM-E259"] = ("Gusset không hợp lệ", "Invalid gusset", "ガセットが不正です"),
        ["SM-E260"] = ("Break corner không hợp lệ / quá lớn", "Break corner invalid / too large", "コーナー処理が不正または大きすぎます"),
        ["SM-E263"] = ("Hai vùng uốn song song — không có góc", "Parallel bends — no corner", "曲げが平行 — コーナーがありません"),
        ["SM-E265"] = ("Tab and slot không hợp lệ", "Invalid tab and slot", "タブとスロットが不正です"),
        ["SM-E266"] = ("Slot ra ngoài mặt", "Slot outside the face", "スロットが面外にあります"),

        // Patterns / lofted bend
        ["SM-E280"] = ("Pattern: tham số không hợp lệ", "Pattern: invalid parameters", "パターン: パラメータが不正です"),
        ["SM-E281"] = ("Pattern không tạo được bản nào", "Pattern produced no instances", "パターンのインスタンスがありません"),
        ["SM-E290"] = ("Lofted bend: profile không hợp lệ", "Lofted bend: invalid profiles", "ロフト曲げ: 断面が不正です"),
        ["SM-E291"] = ("Lofted bend: hướng mặt không nhất quán", "Lofted bend: inconsistent face orientation", "ロフト曲げ: 面の向きが不整合です"),
        ["SM-E292"] = ("Lofted bend: mặt quá hẹp cho bán kính", "Lofted bend: face too narrow for the radius", "ロフト曲げ: 面が半径に対して狭すぎます"),

        // Recognition
        ["SM-E300"] = ("Không đo được bề dày", "Thickness cannot be measured", "板厚を測定できません"),
        ["SM-E301"] = ("Mặt không nối tới mặt cố định", "Face not connected to the fixed face", "面が固定面につながっていません"),
        ["SM-E302"] = ("Mặt không khả triển", "Face is not developable", "面が展開可能ではありません"),
        ["SM-E303"] = ("Vùng uốn không nối đúng hai mặt", "Bend region does not join exactly two faces", "曲げ部が2面を正しく接続していません"),
        ["SM-E306"] = ("Dữ liệu nhận dạng không hợp lệ", "Invalid recognition data", "認識データが不正です"),
        ["SM-I307"] = ("Bề dày đo được làm tròn về bề dày kho", "Measured thickness snapped to stock thickness", "測定板厚を在庫板厚に丸め"),
        ["SM-E310"] = ("Đồ thị bend khép vòng (cần Rip)", "Closed bend loop (needs a rip)", "曲げが閉ループです（リップが必要）"),
        ["SM-W311"] = ("Vòng uốn không khép khi gập", "Bend loop does not close when folded", "曲げループが曲げ状態で閉じません"),

        // Violations
        ["SM-W401"] = ("Cánh quá ngắn cho cối V", "Flange too short for the V-die", "V 溝に対してフランジが短すぎます"),
        ["SM-W402"] = ("Hai đường gập quá gần nhau", "Bends too close together", "曲げ同士が近すぎます"),
        ["SM-W403"] = ("Lỗ quá gần đường gập", "Hole too close to a bend", "穴が曲げに近すぎます"),
        ["SM-W404"] = ("Bán kính gập nhỏ — nguy cơ nứt", "Bend radius small — risk of cracking", "曲げ半径が小さい — 割れの恐れ"),
        ["SM-W405"] = ("Form tool quá gần đường gập", "Form tool too close to a bend", "成形ツールが曲げに近すぎます"),
        ["SM-W406"] = ("Form tool quá gần mép tấm", "Form tool too close to the sheet edge", "成形ツールが板端に近すぎます"),
        ["SM-W407"] = ("Bán kính gập nhỏ hơn luật gập của xưởng", "Bend radius below the shop bend rules", "曲げ半径が工場の曲げ規則より小さい"),

        // Flat pattern
        ["SM-E320"] = ("Biên flat pattern không khép", "Flat pattern boundary not closed", "展開図の境界が閉じていません"),

        // Notes (info)
        ["SM-I030"] = ("Ngoài miền bảng gập — dùng luật ưu tiên thấp hơn", "Outside the bend table range — lower-priority rule used", "曲げ表の範囲外 — 下位ルールを使用"),
        ["SM-I031"] = ("BA âm rất nhỏ do nội suy bảng — kẹp về 0", "Tiny negative BA from table interpolation — clamped to 0", "表補間による微小な負の BA — 0 に補正"),
        ["SM-I257"] = ("Vent: số cửa và diện tích thoáng", "Vent: openings and open area", "ベント: 開口数と開口面積"),

        // Warnings
        ["SM-W020"] = ("Bán kính không có trong bảng gauge", "Radius not in the gauge table", "半径がゲージ表にありません"),
        ["SM-W021"] = ("r = 0 dùng luật K dự phòng", "r = 0 uses the fallback K rule", "r = 0 のため予備 K ルールを使用"),
        ["SM-W022"] = ("Luật Soltavan bỏ qua bán kính trong", "Soltavan rule ignores the inside radius", "Soltavan ルールは内側半径を無視します"),
        ["SM-W024"] = ("Bề dày khác gauge / gauge không còn", "Thickness differs from the gauge / gauge missing", "板厚がゲージと異なる／ゲージがありません"),
        ["SM-W023"] = ("Hem dùng K mặc định 0.5", "Hem uses default K 0.5", "ヘミングは既定 K 0.5 を使用"),
        ["SM-W027"] = ("Profile xưởng khác lần dựng trước", "Shop profile differs from the last build", "前回の作成時と工場プロファイルが異なります"),
        ["SM-W025"] = ("Không có luật bảng xưởng — dùng luật chung (DIN 6935 / K)", "No shop table rule — generic rule used (DIN 6935 / K)", "工場の曲げ表ルールなし — 汎用ルール（DIN 6935／K）を使用"),
        ["SM-W026"] = ("BA âm (BD lớn hơn 2·OSSB) — kẹp về 0, phôi có thể lệch", "Negative BA (BD exceeds 2·OSSB) — clamped to 0, blank may be off", "BA が負（BD が 2·OSSB 超）— 0 に補正、展開がずれる可能性"),
        ["SM-W219"] = ("Miter: cạnh không chung góc — không cắt miter", "Miter: edges share no corner — not mitred", "マイター: 共通コーナーなし — マイターなし"),
        ["SM-W235"] = ("Cut chiếu thẳng chạm vùng uốn có trục xiên — bỏ qua", "Projected cut touches a bend with a skew axis — skipped", "投影カットが斜め軸の曲げ部に接触 — スキップ"),
        ["SM-W234"] = ("Cut không giao chi tiết", "Cut does not intersect the part", "カットが部品と交差しません"),
        ["SM-W241"] = ("Bend đã ở trạng thái mở/gập", "Bend already unfolded/folded", "曲げは既に展開／曲げ状態です"),
        ["SM-W251"] = ("Closed corner: không có flange kề", "Closed corner: no adjacent flange", "コーナーを閉じる: 隣接フランジなし"),
        ["SM-W254"] = ("Bề dày khác bề dày thiết kế tool", "Thickness differs from the tool design", "板厚がツール設計と異なります"),
        ["SM-W258"] = ("Cross-break bị đường uốn cắt", "Cross break crossed by a bend", "クロスブレークが曲げと交差します"),
        ["SM-W261"] = ("Break corner: không xử lý được điểm", "Break corner: point not processed", "コーナー処理: 処理できない点があります"),
        ["SM-W262"] = ("Không có góc hai bend", "No two-bend corner", "2曲げのコーナーがありません"),
        ["SM-W264"] = ("Không dựng được đường hàn", "Weld bead could not be built", "溶接ビードを作成できません"),
        ["SM-W270"] = ("Bend notch không hợp lệ — bỏ qua", "Invalid bend notch — skipped", "曲げノッチが不正 — スキップ"),
        ["SM-W271"] = ("Vê góc flat không vừa — bỏ qua góc", "Flat corner fillet does not fit — corner skipped", "展開コーナーの丸めが入りません — スキップ"),
        ["SM-E282"] = ("Chi tiết nguồn lỗi hoặc đang Unfold — không đối xứng được", "Source part has errors or is unfolded — cannot mirror", "元部品にエラー、または展開中 — ミラーできません"),
        ["SM-W283"] = ("Mirror Body: thành phần không mang sang", "Mirror Body: items not carried over", "ボディミラー: 引き継がれない要素があります"),
        ["SM-W281"] = ("Pattern: một bản không ánh xạ được", "Pattern: an instance could not be mapped", "パターン: 対応できないインスタンスがあります"),
        ["SM-E307"] = ("Sửa bán kính bend nhận dạng không hợp lệ", "Invalid edited bend radius", "認識した曲げの半径編集が不正です"),
        ["SM-W304"] = ("Biên cắt trên vùng uốn không ánh xạ được — bỏ qua", "Cut on bend region could not be mapped — ignored", "曲げ部の切断を展開できません — 無視しました"),
        ["SM-W305"] = ("Bề dày khác bề dày đo khi nhận dạng", "Thickness differs from the recognised thickness", "板厚が認識時の値と異なります"),
        ["SM-W310"] = ("Khối kín: đã rip chỗ uốn khép vòng", "Closed solid: looped bends ripped", "閉じたソリッド: ループ曲げをリップしました"),
        ["SM-W311"] = ("Cạnh rip không hợp lệ", "Invalid rip edge", "無効なリップエッジ"),
        ["SM-W320"] = ("Flat pattern rời mảnh / chồng lấn", "Flat pattern has separate or overlapping pieces", "展開図が分離または重複しています"),
        ["SM-W321"] = ("Flat pattern tự chồng — các phần chi tiết đè lên nhau khi trải",
            "Flat pattern overlaps itself — parts of the blank lie on top of each other",
            "展開図が自己重複しています — 展開時に部品同士が重なります"),
        ["SM-W330"] = ("Vùng uốn chồng nhau ở góc — cần corner relief", "Bends overlap at a corner — corner relief needed", "コーナーで曲げが重なります — コーナーリリーフが必要"),
        ["SM-W331"] = ("Góc flange chưa cắt theo chuỗi", "Flange corner not trimmed along the chain", "フランジコーナーが連続処理されていません"),
        ["SM-W340"] = ("Flange hẹp không có relief — sẽ xé vật liệu", "Narrow flange without relief — material will tear", "リリーフなしの狭いフランジ — 材料が裂けます"),
    };

    /// <summary>표시용 문구. 끝에 원본 문구를 괄호로 붙인다.</summary>
    public static string Display(string code, string text, string lang)
    {
        // For Vietnamese, the lookup is skipped and the caller's text is returned as it is. The Vi
        // column of Codes is therefore never read by this method. An unknown code, or a null code
        // mapped to "" as in Hint, also returns the text unchanged. The caller always gets at
        // least its own message back in this case. The || order matters: when lang is "vi",
        // TryGetValue is never called and e stays unassigned. That is safe only because the method
        // returns on that branch before e is used.
        if (lang == "vi" || !Codes.TryGetValue(code ?? "", out var e))
        {
            // Whatever the caller passed comes back untouched here. It may be null or whitespace,
            // and it is not trimmed. For example, Display("SM-E999", "raw", "en") returns "raw",
            // Display("SM-E110", "raw", "vi") returns "raw", and Display("SM-E110", null, "vi")
            // returns null. Callers that need a non-null string must handle that case themselves,
            // because only the localised path below replaces blank text.
            return text;
        }

        // Any language other than "ja" gets the English title here. Because Vietnamese already
        // left above, this covers "en", null, "EN", "en-US" and any other tag. For example,
        // Display("SM-E110", "", "fr") yields "Thickness must be > 0". Hint would give the
        // Vietnamese remedy for the same tag. This is the one point where the two methods choose
        // different default languages.
        string name = lang == "ja" ? e.Ja : e.En;
        // Null, empty or whitespace-only text yields the bare title, so no empty "()" is ever
        // shown. Any other text is appended inside parentheses exactly as given, without trimming.
        // For example, Display("SM-E110", "t = 0", "en") returns "Thickness must be > 0 (t = 0)",
        // while Display("SM-E110", "   ", "ja") returns only the Japanese title. The caller's
        // original wording stays visible beside the translated name.
        return string.IsNullOrWhiteSpace(text) ? name : $"{name} ({text})";
    }
}
