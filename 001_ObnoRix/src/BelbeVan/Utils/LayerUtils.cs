/*
 * Returns the index of a layer in the active document, found by exact name, and adds a new layer
 * only when that lookup finds nothing.
 */
using Rhino;
using Rhino.DocObjects;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 层（Layer）工具类，所有方法声明为 static。
    /// </summary>
    public static class LayerUtils
    {
        /// <summary>
        /// 确保指定名称的图层存在；若已存在则直接返回其索引，否则新建并返回索引。
        /// </summary>
        /// <param name="name">图层名称</param>
        /// <param name="color">图层颜色（仅在创建新图层时生效）</param>
        /// <returns>图层在文档中的索引</returns>
        public static int EnsureLayer(string name, System.Drawing.Color color)
        {
            var doc = RhinoDoc.ActiveDoc;

            // 按名称查找已存在的图层
            var exist = doc.Layers.FindName(name);
            // An existing layer keeps its own color; the color argument is ignored here.
            if (exist is not null) return exist.Index;

            // 如果不存在则新建图层对象，设置名称和颜色后加入文档
            var lay = new Layer { Name = name, Color = color };
            // Whatever index Add reports is returned unchanged.
            return doc.Layers.Add(lay);
        }
    }
}
