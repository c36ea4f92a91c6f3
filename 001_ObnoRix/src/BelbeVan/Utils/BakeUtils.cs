using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace BelbeVan.Utils
{
    /// <summary>
    /// 烘焙相关的工具方法抽象类（静态类）。
    /// </summary>
    public static class BakeUtils
    {
        /// <summary>
        /// 将一个已存在的图块（InstanceDefinition）按指定平面放入当前文档中。
        /// </summary>
        /// <param name="defName">图块定义名称</param>
        /// <param name="plane">目标放置平面</param>
        /// <param name="atts">对象属性（可为 null，为 null 时使用默认属性）</param>
        /// <returns>成功则返回插入对象的 Guid；失败则返回 Guid.Empty</returns>
        public static Guid BakeBlockInstance(string defName, Plane plane, ObjectAttributes atts = null)
        {
            // 获取当前活动文档
            var doc = RhinoDoc.ActiveDoc;

            // 在文档中按名称查找现有的图块定义
            var def = doc.InstanceDefinitions.Find(defName);
            // An unknown definition name returns Guid.Empty without touching the document or the
            // undo stack.
            if (def is null) return Guid.Empty;

            // 开启撤销记录，便于在 Rhino 中还原操作
            var undo = doc.BeginUndoRecord("Bake Block");

            // 创建从世界坐标平面到目标平面的变换矩阵
            var xform = Transform.PlaneToPlane(Plane.WorldXY, plane);

            // 在文档中添加图块对象（InstanceObject）
            var id = doc.Objects.AddInstanceObject(def.Index, xform, atts ?? new ObjectAttributes());

            // 结束撤销记录
            doc.EndUndoRecord(undo);
            return id;
        }
    }
}
