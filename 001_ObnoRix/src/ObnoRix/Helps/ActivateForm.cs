/*
 * Provides the license screens and the license gate for Grasshopper components: an activation
 * dialog that shows the machine id and sends a key, a read-only details window, and an abstract
 * component base that checks the license before each solution. All three read and act on the
 * shared LicenseCenter.Instance rather than holding license state of their own. While in a
 * document, the component base listens to LicenseChanged and schedules a new solution when
 * validity flips, so a blocked component can run again without being edited.
 */
using System.Globalization;
using Rhino;
using System.Windows.Forms;
using System.Drawing;

namespace ObnoRix.Helps;

/// <summary>
/// Callers that show this with ShowDialog get DialogResult.OK only after a successful activation;
/// closing it any other way leaves the default result.
/// </summary>
public sealed class ActivateForm : Form
{
    private readonly TextBox _licenseKey = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { AutoSize = true, Dock = DockStyle.Fill };
    private readonly Button _activate = new() { Text = "Kích hoạt", AutoSize = true };
    private readonly Button _verify = new() { Text = "Kiểm tra server", AutoSize = true };

    public ActivateForm()
    {
        Text = "Bản quyền ObnoRix";
        Width = 720;
        Height = 285;
        StartPosition = FormStartPosition.CenterParent;
        Font = SystemFonts.MessageBoxFont;
        MinimizeBox = false;
        MaximizeBox = false;

        // The machine id is read-only but selectable, and the copy button puts the whole text on
        // the clipboard.
        var machineId = new TextBox { ReadOnly = true, Text = LicenseCenter.Instance.MachineId, Dock = DockStyle.Fill };
        var copyMachine = new Button { Text = "Sao chép", AutoSize = true };
        copyMachine.Click += (_, _) => Clipboard.SetText(machineId.Text);

        var machineRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2
        };
        // The id box takes all spare width while the copy button keeps its natural size.
        machineRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        machineRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        machineRow.Controls.Add(machineId, 0, 0);
        machineRow.Controls.Add(copyMachine, 1, 0);

        // RightToLeft flow puts the first-added button, Activate, at the far right with Verify to
        // its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        buttons.Controls.Add(_activate);
        buttons.Controls.Add(_verify);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new Padding(12)
        };
        // Fixed 135-pixel label column; the value column takes the rest of the width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 135));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Text = "Mã máy:", AutoSize = true }, 0, 0);
        layout.Controls.Add(machineRow, 1, 0);
        layout.Controls.Add(new Label { Text = "Mã bản quyền:", AutoSize = true }, 0, 1);
        layout.Controls.Add(_licenseKey, 1, 1);
        layout.Controls.Add(new Label { Text = "Server:", AutoSize = true }, 0, 2);
        layout.Controls.Add(new Label { Text = LicenseCenter.Instance.ServerUri.ToString(), AutoSize = true }, 1, 2);
        layout.Controls.Add(new Label { Text = "Trạng thái:", AutoSize = true }, 0, 3);
        layout.Controls.Add(_status, 1, 3);
        layout.Controls.Add(buttons, 1, 4);
        Controls.Add(layout);

        // The status shows the summary text when valid and the failure reason otherwise; the
        // Verify handler repeats the same choice after its refresh.
        _status.Text = LicenseCenter.Instance.IsValid ? LicenseCenter.Instance.StatusText() : LicenseCenter.Instance.Reason;
        _activate.Click += async (_, _) =>
        {
            // Both buttons stay disabled while the call is awaited, and the finally block enables
            // them again even when ActivateAsync throws, so repeated clicks do not start another
            // request while one is pending.
            SetBusy(true);
            try
            {
                var (ok, message) = await LicenseCenter.Instance.ActivateAsync(_licenseKey.Text);
                _status.Text = message;
                // Only success closes the form; on failure the message stays in the status label
                // so the key can be edited and tried again.
                if (ok)
                {
                    MessageBox.Show(message, "ObnoRix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            finally { SetBusy(false); }
        };
        _verify.Click += async (_, _) =>
        {
            SetBusy(true);
            try
            {
                // Passes force: true to the refresh, then reads the outcome back from the
                // singleton's IsValid, StatusText and Reason rather than from a return value.
                await LicenseCenter.Instance.RefreshFromServerAsync(force: true);
                _status.Text = LicenseCenter.Instance.IsValid ? LicenseCenter.Instance.StatusText() : LicenseCenter.Instance.Reason;
            }
            finally { SetBusy(false); }
        };
    }

    private void SetBusy(bool busy)
    {
        _activate.Enabled = !busy;
        _verify.Enabled = !busy;
        UseWaitCursor = busy;
    }
}

/// <summary>
/// The text is built once in the constructor from the given LicenseCenter, so it does not change if
/// the license changes while the window is open.
/// </summary>
public sealed class LicenseInfoForm : Form
{
    public LicenseInfoForm(LicenseCenter license)
    {
        Text = "Thông tin bản quyền ObnoRix";
        Width = 620;
        Height = 300;
        StartPosition = FormStartPosition.CenterParent;
        Font = SystemFonts.MessageBoxFont;
        Controls.Add(new TextBox
        {
            ReadOnly = true,
            Multiline = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Vertical,
            Text =
                "Sản phẩm: JALDATEC_PRO\r\n" +
                $"Trạng thái: {license.StatusText()}\r\n" +
                $"Mã máy: {license.MachineId}\r\n" +
                $"Kích hoạt UTC: {FormatDate(license.ActivatedAtUtc)}\r\n" +
                $"Hết hạn UTC: {FormatDate(license.ExpiresAtUtc, "Vĩnh viễn")}\r\n" +
                $"Xác minh gần nhất UTC: {FormatDate(license.LastVerifiedUtc)}\r\n" +
                $"Server: {license.ServerUri}\r\n" +
                $"Chi tiết: {license.Reason}"
        });
    }

    /// <summary>
    /// Formats in invariant culture as year-month-day and 24-hour time followed by a literal UTC;
    /// null yields the fallback, which for the expiry line is the permanent-license text.
    /// </summary>
    private static string FormatDate(DateTimeOffset? value, string fallback = "-")
        => value?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture) ?? fallback;
}

/// <summary>
/// Subclasses implement SolveLicensedInstance instead of SolveInstance, which is sealed here, so
/// every solve passes through the license gate first.
/// </summary>
public abstract class LicensedGHComponent : Grasshopper.Kernel.GH_Component
{
    /// <summary>
    /// _licenseChecked is cleared before each solution so the license is evaluated once per
    /// solution; _blockedByLicense keeps the last outcome for the change handler.
    /// </summary>
    private bool _licenseChecked;
    private bool _licenseOk;
    private bool _blockedByLicense;

    protected LicensedGHComponent(string name, string nickname, string description, string category, string subcategory)
        : base(name, nickname, description, category, subcategory)
    {
    }

    protected sealed override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess dataAccess)
    {
        // Iteration 0 or a cleared flag forces a check, and later iterations reuse _licenseOk.
        // Example: a solve over 100 data items calls CheckLicense once, not 100 times.
        if (dataAccess.Iteration == 0 || !_licenseChecked)
        {
            _licenseOk = CheckLicense();
            _licenseChecked = true;
        }
        _blockedByLicense = !_licenseOk;

        // When invalid, each iteration adds the error and returns before SolveLicensedInstance, so
        // no outputs are set.
        if (!_licenseOk)
        {
            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Bản quyền không hợp lệ: " + LicenseCenter.Instance.Reason + " Nhấp phải → License…");
            return;
        }
        SolveLicensedInstance(dataAccess);
    }

    /// <summary>
    /// Runs only for iterations where the license check passed.
    /// </summary>
    protected abstract void SolveLicensedInstance(Grasshopper.Kernel.IGH_DataAccess dataAccess);

    // Component cũ (nhóm "Legacy", ẩn khỏi toolbar) — chi tiết mới dùng bộ Sheet Metal.
    // Đặt tên component thay thế để Solution hiện nhắc migrate.
    protected virtual string? ReplacedBy => null;

    // Mỗi instance tự quản lý ActionLatch riêng.
    // Đăng ký instance vào đây; base class sẽ gọi BeginSolution() mỗi vòng.
    private readonly List<ObnoRix.Utils.ActionLatch> _actionLatches = new();
    /// <summary>
    /// Each latch made here is kept in the list so BeforeSolveInstance calls BeginSolution on it at
    /// the start of every solution; every call adds another entry, so create each latch once per
    /// instance.
    /// </summary>
    protected ObnoRix.Utils.ActionLatch CreateLatch()
    {
        var l = new ObnoRix.Utils.ActionLatch();
        _actionLatches.Add(l);
        return l;
    }

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();
        // Clearing the flag makes the next SolveInstance check the license again.
        _licenseChecked = false;
        foreach (var l in _actionLatches)
            l.BeginSolution();
        // When a subclass overrides ReplacedBy, every solution adds a remark naming the
        // replacement, with texts in three languages passed to FabLang.T.
        if (ReplacedBy is { } rep)
            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark,
                JaldaTec.Fab.FabLang.T("Component cũ (nhóm Legacy, đã ẩn) — chi tiết mới dùng " + rep + " trong nhóm Sheet Metal.",
                              "Legacy component (hidden) — for new parts use " + rep + " in the Sheet Metal group.",
                              "旧コンポーネント（Legacy、非表示）— 新しい部品には Sheet Metal グループの " + rep + " を使ってください。"));
    }

    public override void AddedToDocument(Grasshopper.Kernel.GH_Document document)
    {
        base.AddedToDocument(document);
        // Removing first keeps a single handler if the component is added to a document more than
        // once.
        LicenseCenter.Instance.LicenseChanged -= HandleLicenseChanged;
        LicenseCenter.Instance.LicenseChanged += HandleLicenseChanged;
        // Checking on placement lets the warning appear before any solution runs.
        LicenseCenter.Instance.Validate();
        LicenseCenter.Instance.BeginRefresh();
        if (!LicenseCenter.Instance.IsValid)
            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, LicenseCenter.Instance.Reason);
    }

    public override void RemovedFromDocument(Grasshopper.Kernel.GH_Document document)
    {
        // Detaching stops the singleton's event from holding this component and scheduling
        // solutions for it after removal.
        LicenseCenter.Instance.LicenseChanged -= HandleLicenseChanged;
        base.RemovedFromDocument(document);
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // Adds the license menu entries that the error message's right-click hint points to.
        LicenseCenter.Instance.AppendMenuItems(menu);
    }

    /// <summary>
    /// For checks inside a subclass's own logic; unlike SolveInstance it checks on every call and
    /// does not update _blockedByLicense.
    /// </summary>
    protected bool EnsureActivatedOrError()
    {
        if (CheckLicense())
            return true;
        AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Bản quyền không hợp lệ: " + LicenseCenter.Instance.Reason + " Nhấp phải → License…");
        return false;
    }

    private static bool CheckLicense()
    {
        // Validate is called before IsValid is read, and BeginRefresh is started on every check as
        // well.
        LicenseCenter.Instance.Validate();
        LicenseCenter.Instance.BeginRefresh();
        return LicenseCenter.Instance.IsValid;
    }

    private void HandleLicenseChanged(object? sender, EventArgs args)
    {
        // The refresh is posted to Rhino's UI thread, so the document is touched from there
        // whichever thread raised the event.
        RhinoApp.InvokeOnUiThread(new Action(RefreshAfterLicenseChange));
    }

    private void RefreshAfterLicenseChange()
    {
        // Solves again only when validity flipped: blocked and now valid, or running and now
        // invalid. Example: blocked true and IsValid true are equal, so a solution is scheduled;
        // true and false means still blocked and nothing happens.
        if (_blockedByLicense != LicenseCenter.Instance.IsValid) return;
        var doc = OnPingDocument();
        // Schedules a solution 5 ms ahead and expires this component in its callback without
        // computing at once; a component outside a document gets null and is skipped.
        doc?.ScheduleSolution(5, _ => ExpireSolution(false));
    }
}
