/*
 * Edits a settings model loaded from ini files and can run a configured console application
 * against it. BuildModel parses the defaults with SettingsModel, generates a runtime settings type
 * and binds its single instance to the property grid. Grid edits mark the form dirty. Saving pulls
 * the grid values back into the model items and writes them out. Start saves first, then launches
 * the application through ProcessRunner and streams its output into the console box; on exit the
 * form reloads the values from disk. Whether m_generated is null and the m_running flag decide
 * which buttons are enabled and what closing asks. Window bounds, splitter position and label
 * width are restored from the config and written back on close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace ConfigEditor;

/// <summary>
/// The main window of the configurable config editor.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Label column width as a fraction of the grid width. It is used whenever the configured value
    /// is missing or outside NormalizeRatio's range.
    /// </summary>
    private const double DefaultLabelRatio = 1.0D / 3.0D;

    // Application configuration.
    private readonly EditorConfig m_config;

    // Parsed settings defaults file.
    private SettingsModel m_model;

    // Runtime settings type plus the property grid bound to its single instance.
    private GeneratedSettings m_generated;

    // True once the settings have unsaved modifications.
    private bool m_dirty;

    // True while the configured console application is running.
    private bool m_running;

    /// <summary>
    /// Passed to SettingsTypeGenerator when the settings type is generated; the constructor
    /// replaces this empty list.
    /// </summary>
    private readonly List<Assembly> m_targetAssemblies = [];

    /// <summary>
    /// Refreshed from the live grid before each rebind and persisted by SaveWindowState, so a width
    /// the user dragged survives a reload.
    /// </summary>
    private double m_labelRatio = DefaultLabelRatio;

    // Handles starting/streaming/canceling the configured console application.
    private readonly ProcessRunner m_runner = new();

    #region [ Constructors ]

    /// <summary>
    /// Creates a new <see cref="MainForm"/> instance.
    /// </summary>
    public MainForm() => InitializeComponent();

    /// <summary>
    /// Creates a new <see cref="MainForm"/> instance.
    /// </summary>
    public MainForm(EditorConfig config, List<Assembly> targetAssemblies) : this()
    {
        m_config = config;
        m_targetAssemblies = targetAssemblies;
        // For example, 0.5 is kept, while 0.02 or 1.2 falls back to one third.
        m_labelRatio = NormalizeRatio(config.Window?.LabelWidthPercent ?? DefaultLabelRatio);

        m_titleLabel.Text = config.Title;
        // The console is configured before the runner is wired, so the stream filter and colors
        // are in place before any output can arrive.
        m_console.Configure(config.Console);

        WireRunner();

        // This only adds an explanation; UpdateButtons is what disables Start when no application
        // resolves.
        if (config.ResolveConsoleApplication() == null)
            m_toolTip.SetToolTip(m_startButton, "No console application is configured (set \"consoleApplication\" in the config).");

        ApplyWindowSettings();
        // BuildModel must run before UpdateButtons, because Save and Load are enabled only when
        // m_generated is set.
        BuildModel();
        UpdateButtons();
        UpdateTitle();
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// UpdateTitle appends " *" to this caption while there are unsaved changes.
    /// </summary>
    private string BaseCaption => !string.IsNullOrWhiteSpace(m_config.ConsoleApplication) ? $"Config Editor: {m_config.ConsoleApplication}" : "Config Editor";

    #endregion

    #region [ Methods ]

    // Rebuilds the settings grid from the ini files on disk, discarding unsaved changes.
    private void BuildModel()
    {
        // Parse the defaults file.
        m_model = SettingsModel.Load(m_config.ResolveIniPath());

        // Generate the settings type and its single instance (null when there are no settings,
        // e.g. when the tool has never been run).
        m_generated = null;

        // Generation is skipped when there are no items. A generation failure is reported and
        // leaves m_generated null, which empties the grid and disables Save and Load.
        if (m_model.Items.Count > 0)
        {
            try
            {
                m_generated = SettingsTypeGenerator.Generate(m_model.Items, m_config, m_targetAssemblies);
            }
            catch (Exception ex)
            {
                ShowError("Settings Model Error", ex);
            }
        }

        // Capture the current label width first so it is kept when a new object is selected.
        if (IsHandleCreated)
            m_labelRatio = PropertyGridLabel.GetRatio(m_grid) ?? m_labelRatio;

        // A null instance clears the grid.
        m_grid.SelectedObject = m_generated?.Instance;

        // On the first build, called from the constructor, there is no handle yet; OnShown applies
        // the ratio instead.
        if (IsHandleCreated)
            PropertyGridLabel.SetRatio(m_grid, m_labelRatio);

        // Tells the two empty cases apart: no defaults file on disk at all, versus a file with no
        // editable items or a failed generation.
        if (m_generated == null)
            SetStatus(File.Exists(m_model.DefaultsPath) ? "No editable settings were found." : "No settings found yet - click Start to run the tool and generate them.");
        else
            SetStatus($"Loaded {m_model.Items.Count:N0} setting(s) from {m_model.IniDirectory}");
    }

    // Reloads current values from the ini files on disk after the application has run,
    // reusing the existing generated type, instance and grid so they stay connected.
    private void ReloadModel()
    {
        // The cheap path needs both an existing generated instance and the defaults file; anything
        // else falls back to a full rebuild.
        if (m_generated != null && File.Exists(m_model.DefaultsPath))
        {
            m_model.ReloadCurrentValues();
            m_generated.PushValuesToInstance();
            // Redraws the grid so the values pushed into the instance become visible.
            m_grid.Refresh();
            SetStatus("Reloaded settings from disk.");
        }
        else
        {
            BuildModel();
        }

        // Both paths replace the grid values with what is on disk, so the dirty flag is cleared
        // either way.
        SetDirty(false);
        UpdateButtons();
    }

    // Restores the window position and size from the 'window' settings, if present and on screen.
    private void ApplyWindowSettings()
    {
        WindowSettings window = m_config.Window;

        // Without saved dimensions the designer size is kept and the window is centered.
        if (window == null || !window.HasSize)
        {
            StartPosition = FormStartPosition.CenterScreen;
            return;
        }

        // The size is raised to MinimumSize if needed. For example, a saved 400x300 becomes
        // 660x520.
        Rectangle bounds = new(window.X, window.Y, Math.Max(MinimumSize.Width, window.Width), Math.Max(MinimumSize.Height, window.Height));

        // If the saved rectangle lies on no current screen, for example a disconnected monitor,
        // the size is kept but the window is centered.
        if (IsOnScreen(bounds))
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
            Size = bounds.Size;
        }

        // Maximizing after the bounds are set means that restoring returns the window to the saved
        // bounds.
        if (window.Maximized)
            WindowState = FormWindowState.Maximized;
    }

    #region [ Save Window State ]

    // Restores the configured splitter position once the initial layout has been finished.
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        try
        {
            // Only a ratio strictly between 0 and 1 is used; anything else gives 0.6.
            double ratio = m_config?.Window?.SplitterPercent is > 0 and < 1 ? m_config.Window.SplitterPercent.Value : 0.6D;
            // For example, a height of 734 with ratio 0.6 gives 440. That value is then clamped
            // between the panel minimum sizes.
            int desired = (int)(m_split.Height * ratio);
            int minimum = m_split.Panel1MinSize + 1;
            int maximum = m_split.Height - m_split.Panel2MinSize - 1;

            // When the container is too short to fit both minimum sizes, the designer distance
            // stays unchanged.
            if (maximum > minimum)
            {
                m_split.SplitterDistance = Math.Clamp(desired, minimum, maximum);
            }
        }
        catch
        {
            // Keep the default splitter position if the configured value does not fit.
        }
    }

    // Applies the proportional label width once the handle has been created (on the UI thread).
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The ratio is applied here because the grid's handle exists by now, which the constructor
        // cannot rely on.
        PropertyGridLabel.SetRatio(m_grid, m_labelRatio);
    }

    #endregion

    #region [ Process Handling ]

    // Connects the process runner to the output window and button state.
    private void WireRunner()
    {
        // Each line is tagged with its stream so ConsoleOutputBox can drop or color it according
        // to its configured scope.
        m_runner.OutputReceived += line => m_console.AppendLine(line, OutputStream.StandardOutput);
        m_runner.ErrorReceived += line => m_console.AppendLine(line, OutputStream.StandardError);
        m_runner.Exited += OnProcessExited;
    }

    // Invoked from the runner's background thread when the launched application exits.
    private void OnProcessExited(int exitCode)
    {
        // Skips marshaling when the form is already gone. The catch below covers a form that is
        // disposed after this check.
        if (IsDisposed)
            return;

        try
        {
            // Queues the work on the UI thread without blocking the caller.
            BeginInvoke(new Action(() =>
            {
                m_console.AppendLine($"NOTICE: process exited (code {exitCode})", OutputStream.StandardOutput);
                // The running flag is cleared before ReloadModel so that the UpdateButtons call
                // inside it re-enables Save and Load.
                SetRunning(false);

                try
                {
                    // Pick up any values the application persisted back to the ini.
                    ReloadModel();
                }
                catch (Exception ex)
                {
                    ShowError("Reload failed", ex);
                }

                // This overwrites the status set by the reload, and it is shown even when the
                // reload failed.
                SetStatus($"Process exited (code {exitCode}) - settings reloaded.");
            }));
        }
        catch (ObjectDisposedException)
        {
            // The form closed while the process was exiting.
        }
    }

    #endregion

    #region [ Commands ]

    /// <summary>
    /// Does nothing when no settings were generated. Exceptions propagate so that each caller can
    /// report them and decide whether to abort.
    /// </summary>
    private void SaveCore()
    {
        if (m_generated == null)
            return;

        // Copies the grid instance's values into the model items that SettingsWriter serializes.
        m_generated.PullValuesFromInstance();

        SettingsWriter.Save(m_model, m_model.Items, m_config.ResolveIniGenerationOption(), false);
        SetDirty(false);
    }

    private void SaveButton_Click(object sender, EventArgs e)
    {
        try
        {
            SaveCore();
            SetStatus("Saved " + m_model.SettingsPath);
        }
        catch (Exception ex)
        {
            ShowError("Save failed", ex);
        }
    }

    private void LoadButton_Click(object sender, EventArgs e)
    {
        try
        {
            ReloadModel();
        }
        catch (Exception ex)
        {
            ShowError("Load failed", ex);
        }
    }

    private void StartButton_Click(object sender, EventArgs e)
    {
        string application = m_config.ResolveConsoleApplication();

        if (application == null)
            return;

        if (!File.Exists(application))
        {
            ShowError("Start failed", new FileNotFoundException("Console application not found:\n" + application));
            return;
        }

        // Keep the settings that the tool is about to read and regenerate in sync with the UI.
        try
        {
            // A failed save aborts the launch, so the tool never runs against settings that differ
            // from the grid.
            SaveCore();
        }
        catch (Exception ex)
        {
            ShowError("Save failed", ex);
            return;
        }

        if (m_config.Console.ClearOnStart)
            m_console.Clear();

        // TrimEnd removes the trailing space left when there are no arguments.
        m_console.AppendLine(("NOTICE: starting \"" + application + "\" " + m_config.Arguments).TrimEnd(), OutputStream.StandardOutput);

        try
        {
            m_runner.Start(application, m_config.Arguments, m_config.ResolveWorkingDirectory());
            // The running state is set only after Start returns without throwing.
            SetRunning(true);
            SetStatus("Running " + Path.GetFileName(application) + " ...");
        }
        catch (Exception ex)
        {
            ShowError("Start failed", ex);
            SetRunning(false);
        }
    }

    private void CancelButton_Click(object sender, EventArgs e)
    {
        m_console.AppendLine("NOTICE: canceling process ...", OutputStream.StandardOutput);
        // The running state is not reset here; that happens in OnProcessExited when the runner
        // reports the exit.
        m_runner.Kill();
    }

    private void PropertyGrid_PropertyValueChanged(object sender, PropertyValueChangedEventArgs e)
    {
        SetDirty(true);

        // The grid is force-redrawn after an edit only when DuplicateCriticalInSections is on and
        // at least one critical setting is listed.
        if (m_config.DuplicateCriticalInSections && m_config.CriticalSettings.Length > 0)
            m_grid.Refresh();
    }

    #endregion

    #region [ UI State ]

    private void SetRunning(bool running)
    {
        m_running = running;
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        bool hasSettings = m_generated != null;
        bool hasApplication = m_config.ResolveConsoleApplication() != null;

        // While the application runs, only Cancel is enabled. Save and Load also need generated
        // settings, and Start needs a resolvable application.
        m_saveButton.Enabled = !m_running && hasSettings;
        m_loadButton.Enabled = !m_running && hasSettings;
        m_startButton.Enabled = !m_running && hasApplication;
        m_cancelButton.Enabled = m_running;
    }

    private void SetDirty(bool dirty)
    {
        m_dirty = dirty;
        UpdateTitle();
    }

    private void UpdateTitle() => Text = m_dirty ? BaseCaption + " *" : BaseCaption;

    private void SetStatus(string message) => m_status.Text = message;

    private static void ShowError(string caption, Exception ex) => MessageBox.Show(ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

    #endregion

    #region [ Form Lifecycle ]

    // Offer to save unsaved changes (and stop a running application) before closing.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The save prompt appears only when there are edits, settings exist and nothing is
        // running. Answering No falls through and closes without saving.
        if (m_dirty && !m_running && m_generated != null)
        {
            DialogResult answer = MessageBox.Show("You have unsaved changes. Save them before closing?", "Unsaved Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

            switch (answer)
            {
                case DialogResult.Cancel:
                    e.Cancel = true;
                    return;
                case DialogResult.Yes:
                    try
                    {
                        SaveCore();
                    }
                    catch (Exception ex)
                    {
                        ShowError("Save failed", ex);
                        e.Cancel = true;
                        return;
                    }

                    break;
            }
        }

        // Answering No keeps the form open; answering Yes kills the process before the window
        // state is saved.
        if (m_running)
        {
            DialogResult answer = MessageBox.Show("The launched application is still running. Stop it and exit?", "Application Running", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (answer == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }

            m_runner.Kill();
        }

        SaveWindowState();
        m_runner.Dispose();
        base.OnFormClosing(e);
    }

    // Persists the current window position, size and splitter position back to the config file.
    private void SaveWindowState()
    {
        // A minimized window is skipped so that its off-screen coordinates are never persisted.
        if (m_config == null || WindowState == FormWindowState.Minimized)
            return;

        // RestoreBounds records the normal-state size and position, so a maximized window reopens
        // at that size when restored.
        Rectangle bounds = WindowState == FormWindowState.Maximized ? RestoreBounds : Bounds;
        // For example, a distance of 440 in a height of 734 is saved as 0.5995, and OnLoad turns
        // it back into pixels.
        double splitter = m_split.Height > 0 ? (double)m_split.SplitterDistance / m_split.Height : 0.6;

        m_config.SaveWindow(new WindowSettings
        {
            X = bounds.X,
            Y = bounds.Y,
            Width = bounds.Width,
            Height = bounds.Height,
            Maximized = WindowState == FormWindowState.Maximized,
            SplitterPercent = Math.Round(splitter, 4),
            LabelWidthPercent = Math.Round(PropertyGridLabel.GetRatio(m_grid) ?? m_labelRatio, 4)
        });
    }

    #endregion

    #region [ Utility ]

    /// <summary>
    /// Both bounds are exclusive: 0.05 and 0.95 themselves fall back to one third.
    /// </summary>
    private static double NormalizeRatio(double ratio) => ratio is > 0.05 and < 0.95 ? ratio : DefaultLabelRatio;

    // Indicates if the given rectangle intersects any of the current screens' working areas.
    private static bool IsOnScreen(Rectangle bounds)
    {
        // Any overlap with a working area counts, even a thin strip.
        foreach (Screen screen in Screen.AllScreens)
        {
            if (screen.WorkingArea.IntersectsWith(bounds))
                return true;
        }

        return false;
    }

    #endregion

    #region [ Designer Implementation ]

    // The IContainer required by the WinForms designer.
    private IContainer components = null;

    // Root table layout: button header on top, settings/console split in the middle, status bar at the bottom.
    private TableLayoutPanel m_rootLayout;
    private TableLayoutPanel m_headerLayout;
    private FlowLayoutPanel m_buttonPanel;
    private Button m_saveButton;
    private Button m_loadButton;
    private Button m_startButton;
    private Button m_cancelButton;
    private Label m_titleLabel;

    // Splits the settings area (top) from the output window (bottom).
    private SplitContainer m_split;
    private PropertyGrid m_grid;
    private ConsoleOutputBox m_console;
    private Label m_status;
    private ToolTip m_toolTip;

    // Disposes the managed resources owned by this form.
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            m_runner?.Dispose();
        }

        base.Dispose(disposing);
    }

    // Builds the form, its controls and docked layout (plain C# equivalent of the designer file).
    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new(typeof(MainForm));
        m_rootLayout = new TableLayoutPanel();
        m_headerLayout = new TableLayoutPanel();
        m_buttonPanel = new FlowLayoutPanel();
        m_saveButton = new Button();
        m_loadButton = new Button();
        m_startButton = new Button();
        m_cancelButton = new Button();
        m_titleLabel = new Label();
        m_split = new SplitContainer();
        m_grid = new PropertyGrid();
        m_console = new ConsoleOutputBox();
        m_status = new Label();
        m_toolTip = new ToolTip(components);
        m_rootLayout.SuspendLayout();
        m_headerLayout.SuspendLayout();
        m_buttonPanel.SuspendLayout();
        ((ISupportInitialize)m_split).BeginInit();
        m_split.Panel1.SuspendLayout();
        m_split.Panel2.SuspendLayout();
        m_split.SuspendLayout();
        SuspendLayout();
        // 
        // m_rootLayout
        // 
        m_rootLayout.ColumnCount = 1;
        m_rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        m_rootLayout.Controls.Add(m_headerLayout, 0, 0);
        m_rootLayout.Controls.Add(m_split, 0, 1);
        m_rootLayout.Controls.Add(m_status, 0, 2);
        m_rootLayout.Dock = DockStyle.Fill;
        m_rootLayout.Location = new Point(0, 0);
        m_rootLayout.Name = "m_rootLayout";
        m_rootLayout.RowCount = 3;
        m_rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56F));
        m_rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        m_rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        m_rootLayout.Size = new Size(920, 820);
        m_rootLayout.TabIndex = 0;
        // 
        // m_headerLayout
        // 
        m_headerLayout.ColumnCount = 2;
        m_headerLayout.ColumnStyles.Add(new ColumnStyle());
        m_headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        m_headerLayout.Controls.Add(m_buttonPanel, 0, 0);
        m_headerLayout.Controls.Add(m_titleLabel, 1, 0);
        m_headerLayout.Dock = DockStyle.Fill;
        m_headerLayout.Location = new Point(3, 3);
        m_headerLayout.Name = "m_headerLayout";
        m_headerLayout.RowCount = 1;
        m_headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        m_headerLayout.Size = new Size(914, 50);
        m_headerLayout.TabIndex = 0;
        // 
        // m_buttonPanel
        // 
        m_buttonPanel.AutoSize = true;
        m_buttonPanel.Controls.Add(m_saveButton);
        m_buttonPanel.Controls.Add(m_loadButton);
        m_buttonPanel.Controls.Add(m_startButton);
        m_buttonPanel.Controls.Add(m_cancelButton);
        m_buttonPanel.Dock = DockStyle.Left;
        m_buttonPanel.Location = new Point(0, 0);
        m_buttonPanel.Margin = new Padding(0);
        m_buttonPanel.Name = "m_buttonPanel";
        m_buttonPanel.Padding = new Padding(6, 8, 6, 6);
        m_buttonPanel.Size = new Size(412, 50);
        m_buttonPanel.TabIndex = 0;
        m_buttonPanel.WrapContents = false;
        // 
        // m_saveButton
        // 
        m_saveButton.Location = new Point(10, 10);
        m_saveButton.Margin = new Padding(4, 2, 4, 2);
        m_saveButton.Name = "m_saveButton";
        m_saveButton.Size = new Size(92, 30);
        m_saveButton.TabIndex = 0;
        m_saveButton.Text = "&Save";
        m_saveButton.Click += SaveButton_Click;
        // 
        // m_loadButton
        // 
        m_loadButton.Location = new Point(110, 10);
        m_loadButton.Margin = new Padding(4, 2, 4, 2);
        m_loadButton.Name = "m_loadButton";
        m_loadButton.Size = new Size(92, 30);
        m_loadButton.TabIndex = 1;
        m_loadButton.Text = "&Load";
        m_loadButton.Click += LoadButton_Click;
        // 
        // m_startButton
        // 
        m_startButton.Location = new Point(210, 10);
        m_startButton.Margin = new Padding(4, 2, 4, 2);
        m_startButton.Name = "m_startButton";
        m_startButton.Size = new Size(92, 30);
        m_startButton.TabIndex = 2;
        m_startButton.Text = "S&tart";
        m_startButton.Click += StartButton_Click;
        // 
        // m_cancelButton
        // 
        m_cancelButton.Location = new Point(310, 10);
        m_cancelButton.Margin = new Padding(4, 2, 4, 2);
        m_cancelButton.Name = "m_cancelButton";
        m_cancelButton.Size = new Size(92, 30);
        m_cancelButton.TabIndex = 3;
        m_cancelButton.Text = "&Cancel";
        m_cancelButton.Click += CancelButton_Click;
        // 
        // m_titleLabel
        // 
        m_titleLabel.AutoEllipsis = true;
        m_titleLabel.Dock = DockStyle.Fill;
        m_titleLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        m_titleLabel.Location = new Point(412, 0);
        m_titleLabel.Margin = new Padding(0);
        m_titleLabel.Name = "m_titleLabel";
        m_titleLabel.Padding = new Padding(8, 0, 10, 0);
        m_titleLabel.Size = new Size(502, 50);
        m_titleLabel.TabIndex = 1;
        m_titleLabel.TextAlign = ContentAlignment.MiddleRight;
        // 
        // m_split
        // 
        m_split.Dock = DockStyle.Fill;
        m_split.Location = new Point(3, 59);
        m_split.Name = "m_split";
        m_split.Orientation = Orientation.Horizontal;
        m_split.Panel1.Controls.Add(m_grid);
        m_split.Panel2.Controls.Add(m_console);
        m_split.Size = new Size(914, 734);
        m_split.SplitterDistance = 443;
        m_split.TabIndex = 1;
        // 
        // m_grid
        // 
        m_grid.BackColor = SystemColors.Control;
        m_grid.Dock = DockStyle.Fill;
        m_grid.Location = new Point(0, 0);
        m_grid.Name = "m_grid";
        m_grid.PropertySort = PropertySort.Categorized;
        m_grid.Size = new Size(914, 443);
        m_grid.TabIndex = 0;
        m_grid.PropertyValueChanged += PropertyGrid_PropertyValueChanged;
        // 
        // m_console
        // 
        m_console.BackColor = Color.Black;
        m_console.BorderStyle = BorderStyle.None;
        m_console.DetectUrls = false;
        m_console.Dock = DockStyle.Fill;
        m_console.Font = new Font("Courier New", 9F);
        m_console.ForeColor = Color.White;
        m_console.Location = new Point(0, 0);
        m_console.Name = "m_console";
        m_console.ReadOnly = true;
        m_console.Size = new Size(914, 287);
        m_console.TabIndex = 0;
        m_console.TabStop = false;
        m_console.Text = "";
        // 
        // m_status
        // 
        m_status.BorderStyle = BorderStyle.Fixed3D;
        m_status.Dock = DockStyle.Fill;
        m_status.Location = new Point(0, 796);
        m_status.Margin = new Padding(0);
        m_status.Name = "m_status";
        m_status.Padding = new Padding(4, 0, 0, 0);
        m_status.Size = new Size(920, 24);
        m_status.TabIndex = 2;
        m_status.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // MainForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(920, 820);
        Controls.Add(m_rootLayout);
        Icon = (Icon)resources.GetObject("$this.Icon");
        MinimumSize = new Size(660, 520);
        Name = "MainForm";
        Text = "Config Editor";
        m_rootLayout.ResumeLayout(false);
        m_headerLayout.ResumeLayout(false);
        m_headerLayout.PerformLayout();
        m_buttonPanel.ResumeLayout(false);
        m_split.Panel1.ResumeLayout(false);
        m_split.Panel2.ResumeLayout(false);
        ((ISupportInitialize)m_split).EndInit();
        m_split.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion

    #endregion
}
