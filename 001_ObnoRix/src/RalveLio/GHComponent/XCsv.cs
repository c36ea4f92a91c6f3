/*
 * Writes a list of pre-joined CSV lines to a file, but only on solves where the save latch fires
 * for the current Save value, and reports the outcome as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;

namespace RalveLio.GHComponent;

/// <summary>
/// Renvabex các dòng chữ ra file CSV (UTF-8) khi Save chuyển từ tắt sang bật.
/// </summary>
public class XCsv : LicensedGHComponent
{
	/// <summary>
	/// Created on the first solve and kept on the instance, so its state carries across solves.
	/// </summary>
	ActionLatch? _saveLatch;

	public XCsv() : base(
		"SaveCSV",
		"save csv",
		"Renvabex các dòng chữ ra file CSV (UTF-8, renvabex file tạm rồi thay thế nguyên tử) khi Save chuyển từ tắt sang bật.",
		"ObnoRix",
		"Fabrication")
	{ }

	protected override void RegisterInputParams(GH_InputParamManager pManager)
	{
		pManager.AddTextParameter("Data", "d", "Mỗi phần tử là một dòng CSV đã ghép sẵn.", GH_ParamAccess.list);
		pManager.AddTextParameter("File path", "path", "Đường dẫn file .csv sẽ renvabex.", GH_ParamAccess.item);
		pManager.AddBooleanParameter("Save", "s", "Bật để renvabex file. Tắt rồi bật lại để renvabex lượt kế tiếp.", GH_ParamAccess.item, false);
		pManager[2].Optional = true;
	}

	protected override void RegisterOutputParams(GH_OutputParamManager pManager)
	{
		pManager.AddTextParameter("Info", "info", "Kết quả renvabex file hoặc lý do lỗi.", GH_ParamAccess.item);
	}

	protected override void SolveLicensedInstance(IGH_DataAccess DA)
	{
		var data = new List<string>();
		string path = string.Empty;
		bool save = false;

		if (!DA.GetDataList(0, data)) return;
		if (!DA.GetData(1, ref path)) return;
		if (!DA.GetData(2, ref save)) return;

		// Fire receives the iteration index and the Save value, and its result alone decides
		// whether a write happens.
		bool shouldWrite = (_saveLatch ??= CreateLatch()).Fire(DA.Iteration, save);

		string info = $"Ready: {data.Count} row(s).";
		if (shouldWrite)
		{
			string csv = BuildCsv(data);
			// On success this reports the path it resolved. On failure its error text becomes both
			// the output and an error message on the component.
			if (AtomicTextFile.TryWriteUtf8(path, csv, out string resolvedPath, out string error))
			{
				info = $"Saved {data.Count} row(s) to {resolvedPath}";
			}
			else
			{
				info = $"Save failed: {error}";
				AddRuntimeMessage(GH_RuntimeMessageLevel.Error, info);
			}
		}
		else if (save)
		{
			// Save is on but the latch did not fire, so nothing is written.
			info = "Save already processed. Toggle Save off and on to write again.";
		}

		DA.SetData(0, info);
	}

	/// <summary>
	/// Each row is followed by a single LF, the last row included, and a null row becomes an empty
	/// line: ["a,b", null] gives "a,b\n\n". No quoting or escaping is added.
	/// </summary>
	private static string BuildCsv(IReadOnlyList<string> rows)
	{
		var sb = new StringBuilder();
		foreach (string row in rows)
		{
			sb.Append(row ?? string.Empty).Append('\n');
		}

		return sb.ToString();
	}

	protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XCsv");

	public override Guid ComponentGuid => new("67045279-4BE1-4023-ACF7-16901021A694");
}
