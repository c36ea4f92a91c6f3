/*
 * Supplies fixed name, nickname and description texts for two input parameters, one for Breps and
 * one for Curves. Each property returns its literal on every read, without any resource lookup.
 */
namespace ObnoRix.Properties
{
    /// <summary>Parameter texts shared by the RalveLio components (plain strings, no .resx).</summary>
    internal static class Resources
    {
        internal static string XDupBorder_Input_Breps_Name => "Breps";
        internal static string XDupBorder_Input_Breps_Nick => "B";
        internal static string XDupBorder_Input_Breps_Description => "Các Brep cần lấy cạnh.";
        internal static string XDivides_Input_Curves_Name => "Curves";
        internal static string XDivides_Input_Curves_Nick => "C";
        internal static string XDivides_Input_Curves_Description => "Các curve cần chia; mỗi curve ra một nhánh điểm.";
    }
}
