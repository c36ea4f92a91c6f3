namespace ObnoRix.Utils.MetalDesign
{
}
