namespace ToolCore.Blank
{
}
