/*
 * Collects SQL Server connection details, either typed in or taken from a .dbinit file, tests
 * them, and exposes the resulting connection string once the dialog closes with OK. The
 * constructor builds the controls and fills the server combo from discovered .dbinit files, the
 * saved registry entry or a machine-name default. It then applies the saved database, username and
 * authentication choices. Picking a combo entry fills the credential fields and either locks or
 * unlocks them. Connect builds the string, opens a connection on a worker thread and checks for
 * three expected tables; only on success does it save settings under the current user's registry
 * key.
 */
using Renronia.Data;
using Alravik.VisualCasino.BL;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FRMigrationUtility;

/// <summary>
/// Login form for connecting to the VisualCasino database
/// </summary>
public class LoginForm : Form
{
    /// <summary>
    /// The generated connection string after successful authentication
    /// </summary>
    [DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string ConnectionString { get; private set; } = string.Empty;
    
    private ComboBox cbServer;
    private TextBox txtServer;
    private TextBox txtDatabase;
    private TextBox txtUsername;
    private TextBox txtPassword;
    private CheckBox chkWindowsAuth;
    private Button btnConnect;
    private Button btnCancel;
    private Label lblStatus;
    private ProgressBar progressBar;
    /// <summary>
    /// Nullable and null-checked before every use; it is hidden while a .dbinit entry is selected
    /// and shown again for server entries or typed text.
    /// </summary>
    private Label? lblServerManual;

    public LoginForm()
    {
        // Order matters: the controls must exist before LoadServerList fills cbServer, whose
        // selection raises the change handler that fills the fields. LoadSavedSettings runs last,
        // so the saved database, username and Windows-auth values overwrite what that handler
        // wrote.
        InitializeComponent();
        LoadServerList();
        LoadSavedSettings();
    }

    /// <summary>
    /// Lays controls out top to bottom by advancing y in 40-pixel steps from 100. Each label sits
    /// at x=20 and its input at x=140, 340 pixels wide.
    /// </summary>
    private void InitializeComponent()
    {
        this.Text = "FR Migration Utility - Database Connection";
        this.Size = new Size(520, 480);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.BackColor = Color.FromArgb(30, 30, 46);
        this.ForeColor = Color.FromArgb(205, 214, 244);
        this.Font = new Font("Segoe UI", 10F);

        // === Header Panel ===
        var headerPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 80,
            BackColor = Color.FromArgb(49, 50, 68)
        };

        var lblTitle = new Label
        {
            Text = "🔐 FR Migration Utility",
            Font = new Font("Segoe UI Semibold", 18F),
            ForeColor = Color.FromArgb(137, 180, 250),
            AutoSize = true,
            Location = new Point(20, 15)
        };

        var lblSubtitle = new Label
        {
            Text = "Connect to VisualCasino Database",
            Font = new Font("Segoe UI", 10F),
            ForeColor = Color.FromArgb(166, 173, 200),
            AutoSize = true,
            Location = new Point(22, 50)
        };

        headerPanel.Controls.Add(lblTitle);
        headerPanel.Controls.Add(lblSubtitle);

        // === Server Selection ===
        int y = 100;
        int labelWidth = 120;
        int controlWidth = 340;
        int startX = 20;

        var lblServer = CreateLabel("Server/DbInit:", startX, y);
        cbServer = new ComboBox
        {
            Location = new Point(startX + labelWidth, y),
            Size = new Size(controlWidth, 28),
            BackColor = Color.FromArgb(49, 50, 68),
            ForeColor = Color.FromArgb(205, 214, 244),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10F),
            DropDownStyle = ComboBoxStyle.DropDown
        };
        cbServer.SelectedIndexChanged += CbServer_SelectedIndexChanged;

        y += 40;
        lblServerManual = CreateLabel("SQL Server:", startX, y);
        txtServer = CreateTextBox(startX + labelWidth, y, controlWidth);
        txtServer.Text = @"(local)\VISUALCASINO8";

        y += 40;
        var lblDatabase = CreateLabel("Database:", startX, y);
        txtDatabase = CreateTextBox(startX + labelWidth, y, controlWidth);
        txtDatabase.Text = "VisualCasino8";

        y += 40;
        chkWindowsAuth = new CheckBox
        {
            Text = "Use Windows Authentication",
            Location = new Point(startX + labelWidth, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(205, 214, 244),
            Checked = false
        };
        chkWindowsAuth.CheckedChanged += ChkWindowsAuth_CheckedChanged;

        y += 40;
        var lblUsername = CreateLabel("Username:", startX, y);
        txtUsername = CreateTextBox(startX + labelWidth, y, controlWidth);
        txtUsername.Text = "sa";

        y += 40;
        var lblPassword = CreateLabel("Password:", startX, y);
        txtPassword = CreateTextBox(startX + labelWidth, y, controlWidth);
        txtPassword.UseSystemPasswordChar = true;

        // === Status ===
        y += 50;
        lblStatus = new Label
        {
            Location = new Point(startX, y),
            Size = new Size(460, 20),
            ForeColor = Color.FromArgb(166, 173, 200),
            Text = ""
        };

        y += 25;
        progressBar = new ProgressBar
        {
            Location = new Point(startX, y),
            Size = new Size(460, 8),
            Style = ProgressBarStyle.Marquee,
            Visible = false
        };

        // === Buttons ===
        y += 30;
        btnConnect = new Button
        {
            Text = "Connect",
            Location = new Point(startX + labelWidth, y - 40), 
            Size = new Size(140, 38),
            BackColor = Color.FromArgb(137, 180, 250),
            ForeColor = Color.FromArgb(30, 30, 46),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI Semibold", 10F),
            Cursor = Cursors.Hand,
            Visible = true,
            Enabled = true
        };
        btnConnect.FlatAppearance.BorderSize = 0;
        btnConnect.Click += BtnConnect_Click;
        btnConnect.BringToFront();

        btnCancel = new Button
        {
            Text = "Cancel",
            Location = new Point(startX + labelWidth + 150, y - 40), // Aligned with first button
            Size = new Size(100, 38),
            BackColor = Color.FromArgb(69, 71, 90),
            ForeColor = Color.FromArgb(205, 214, 244),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10F),
            Cursor = Cursors.Hand
        };
        btnCancel.FlatAppearance.BorderSize = 0;
        btnCancel.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };

        // === Add controls ===
        this.Controls.Add(headerPanel);
        this.Controls.Add(lblServer);
        this.Controls.Add(cbServer);
        if (lblServerManual != null)
        {
            this.Controls.Add(lblServerManual);
        }
        this.Controls.Add(txtServer);
        this.Controls.Add(lblDatabase);
        this.Controls.Add(txtDatabase);
        this.Controls.Add(chkWindowsAuth);
        this.Controls.Add(lblUsername);
        this.Controls.Add(txtUsername);
        this.Controls.Add(lblPassword);
        this.Controls.Add(txtPassword);
        this.Controls.Add(lblStatus);
        this.Controls.Add(progressBar);
        this.Controls.Add(btnCancel); // Add Cancel first
        this.Controls.Add(btnConnect); // Add Connect last so it's on top

        this.AcceptButton = btnConnect;
        this.CancelButton = btnCancel;
    }

    /// <summary>
    /// Shifts the label 4 pixels below the given y so its text lines up with the 28-pixel-high
    /// input placed at the same y.
    /// </summary>
    private Label CreateLabel(string text, int x, int y)
    {
        return new Label
        {
            Text = text,
            Location = new Point(x, y + 4),
            AutoSize = true,
            ForeColor = Color.FromArgb(166, 173, 200)
        };
    }

    private TextBox CreateTextBox(int x, int y, int width)
    {
        return new TextBox
        {
            Location = new Point(x, y),
            Size = new Size(width, 28),
            BackColor = Color.FromArgb(49, 50, 68),
            ForeColor = Color.FromArgb(205, 214, 244),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10F)
        };
    }

    private void ChkWindowsAuth_CheckedChanged(object? sender, EventArgs e)
    {
        // Username and password are editable only for SQL authentication; with Windows
        // authentication checked both are disabled, and the server branch of BtnConnect_Click does
        // not read them.
        bool useSqlAuth = !chkWindowsAuth.Checked;
        txtUsername.Enabled = useSqlAuth;
        txtPassword.Enabled = useSqlAuth;
    }

    /// <summary>
    /// An async void event handler: it resolves the target, validates it, builds the connection
    /// string, tests it off the UI thread and closes with OK on success. Any exception, including
    /// the table check, ends in the status label. The finally block re-enables the buttons whatever
    /// the outcome.
    /// </summary>
    private async void BtnConnect_Click(object? sender, EventArgs e)
    {
        ServerSelection? selectedSelection = null;

        // A chosen list item already records whether it is a server or a file. Typed text is
        // classified by its .dbinit extension, so "site.dbinit" becomes a file entry and
        // "HOST\SQL" a server.
        if (cbServer.SelectedItem is ServerSelection selection)
        {
            selectedSelection = selection;
        }
        else if (!string.IsNullOrWhiteSpace(cbServer.Text))
        {
            // It was manually entered. If it ends in .dbinit, assume it is a dbinit file.
            // Otherwise assume it is a server.
            bool isServer = !cbServer.Text.EndsWith(".dbinit", StringComparison.OrdinalIgnoreCase);
            // Trimming happens after the extension test, so text with spaces after ".dbinit"
            // counts as a server name.
            selectedSelection = new ServerSelection(cbServer.Text.Trim(), isServer);
        }

        if (selectedSelection == null)
        {
            ShowError("Please select or enter a server or dbinit file.");
            return;
        }
        // Required for both kinds of selection, although the .dbinit branch takes the database
        // from the file rather than from this box.
        if (string.IsNullOrWhiteSpace(txtDatabase.Text))
        {
            ShowError("Please enter a database name.");
            return;
        }

        // Disabling both buttons stops a second click from starting a parallel attempt while this
        // one is awaited; the finally block restores them.
        btnConnect.Enabled = false;
        btnCancel.Enabled = false;
        progressBar.Visible = true;
        progressBar.Style = ProgressBarStyle.Marquee;
        lblStatus.Text = "Connecting to database...";
        lblStatus.ForeColor = Color.FromArgb(249, 226, 175);

        try
        {
            SqlConnectionStringBuilder builder;

            // The file branch ignores every credential field and always uses SQL authentication
            // with the server, database, user and password loaded from the file using
            // Database2.EncryptionKey.
            if (!selectedSelection.isServer)
            {
                // Load from dbinit file
                DbInitFile initFile = DbInitFile.Load(selectedSelection.value, Database2.EncryptionKey);
                
                builder = new SqlConnectionStringBuilder
                {
                    DataSource = initFile.Server,
                    InitialCatalog = initFile.Database,
                    UserID = initFile.Username,
                    Password = initFile.Password,
                    IntegratedSecurity = false,
                    TrustServerCertificate = true,
                    ConnectTimeout = 15
                };
            }
            else
            {
                // Manual entry
                builder = new SqlConnectionStringBuilder
                {
                    DataSource = cbServer.SelectedItem is ServerSelection ? txtServer.Text.Trim() : selectedSelection.value,
                    InitialCatalog = txtDatabase.Text.Trim(),
                    TrustServerCertificate = true,
                    ConnectTimeout = 15
                };

                // DataSource above comes from txtServer when a list item is selected, so edits
                // made there after picking a server are used; for typed combo text it is that text
                // itself. With Windows authentication, no user name or password is set.
                if (chkWindowsAuth.Checked)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = txtUsername.Text.Trim();
                    builder.Password = txtPassword.Text;
                    builder.IntegratedSecurity = false;
                }
            }

            // Assigned before the test runs, so the property is non-empty even after a failed
            // attempt; only DialogResult.OK marks a string that passed.
            this.ConnectionString = builder.ConnectionString;

            // Test the connection
            await Task.Run(() =>
            {
                // Runs on a thread-pool thread so Open (up to the 15-second timeout) and the query
                // do not freeze the UI; anything thrown here resurfaces at the await and reaches
                // the catch below.
                using var conn = new SqlConnection(this.ConnectionString);
                conn.Open();
                
                // Verify this is a VisualCasino database by checking for known tables
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES 
                        WHERE TABLE_NAME IN ('TemplateImages', 'Persons', 'SystemConfigurationBlobs')";
                // COUNT(*) comes back as an int; any count below 3 means at least one of the three
                // named tables is absent, e.g. 2 when only Persons and TemplateImages exist.
                int tableCount = (int)cmd.ExecuteScalar()!;
                
                if (tableCount < 3)
                {
                    throw new Exception("Database does not appear to be a valid VisualCasino database. Required tables not found.");
                }
            });

            // The await resumes on the UI thread, so controls are updated directly here; settings
            // are saved only after the test has passed.
            SaveSettings();
            lblStatus.Text = "Connected successfully!";
            lblStatus.ForeColor = Color.FromArgb(166, 227, 161);
            progressBar.Style = ProgressBarStyle.Continuous;

            // A short pause keeps the success message visible before the dialog closes.
            await Task.Delay(500);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
        catch (Exception ex)
        {
            // The Invoke branch marshals the message onto the UI thread whenever the handler is
            // not already on it.
            if (InvokeRequired)
            {
                Invoke(new Action(() => ShowError("Connection failed: " + ex.Message)));
            }
            else
            {
                ShowError("Connection failed: " + ex.Message);
            }
        }
        finally
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    btnConnect.Enabled = true;
                    btnCancel.Enabled = true;
                    progressBar.Visible = false;
                }));
            }
            else
            {
                btnConnect.Enabled = true;
                btnCancel.Enabled = true;
                progressBar.Visible = false;
            }
        }
    }

    /// <summary>
    /// Errors reuse the status label in red and never close the form, so the user can correct input
    /// and try again.
    /// </summary>
    private void ShowError(string message)
    {
        lblStatus.Text = message;
        lblStatus.ForeColor = Color.FromArgb(243, 139, 168);
    }

    /// <summary>
    /// Fills the combo from three sources in order: .dbinit files found for two names, then the
    /// saved Server value, then a default when the list is still empty. Setting the selection
    /// raises SelectedIndexChanged, which fills the fields below.
    /// </summary>
    private void LoadServerList()
    {
        cbServer.Items.Clear();

        // 1. Find Local DbInit Files
        var dbInitFiles = new List<string>();
        try 
        {
            // If either lookup throws, files already added are kept without the Distinct step and
            // no error is shown.
            dbInitFiles.AddRange(DbInitFile.FindDbInitFiles("VisualCasino6"));
            dbInitFiles.AddRange(DbInitFile.FindDbInitFiles("VisualCasino8"));
            // Distinct to avoid duplicates
            dbInitFiles = dbInitFiles.Distinct().ToList();
        } 
        catch 
        {
            // Ignore errors finding dbinit files
        }

        foreach (var file in dbInitFiles)
        {
            cbServer.Items.Add(new ServerSelection(file, false));
        }

        // 2. Load from Registry
        try
        {
            string? savedServer = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "Server", null) as string;
            
            if (!string.IsNullOrEmpty(savedServer))
            {
                // Check if we have a matching item (compare values)
                bool alreadyExists = false;
                // Matching is case-insensitive on the stored value, so a saved path that was also
                // discovered selects that entry instead of adding a duplicate.
                foreach (ServerSelection item in cbServer.Items)
                {
                    if (item.value.Equals(savedServer, StringComparison.OrdinalIgnoreCase))
                    {
                        cbServer.SelectedItem = item; // Select existing
                        alreadyExists = true;
                        break;
                    }
                }

                if (!alreadyExists) 
                {
                     // Add custom saved entry
                     bool isServer = !savedServer.EndsWith(".dbinit", StringComparison.OrdinalIgnoreCase);
                     var newSelection = new ServerSelection(savedServer, isServer);
                     // An unmatched saved value goes to index 0 and is selected, with its kind
                     // inferred from the .dbinit extension as in BtnConnect_Click.
                     cbServer.Items.Insert(0, newSelection);
                     cbServer.SelectedItem = newSelection;
                }
            }
        }
        catch 
        {
            // Ignore registry errors
        }

        // Default if empty
        if (cbServer.Items.Count == 0)
        {
            // Reached only when nothing was found or saved; on a machine named HOST this adds the
            // server entry HOST\VISUALCASINO8.
            cbServer.Items.Add(new ServerSelection($"{Environment.MachineName}\\VISUALCASINO8", true));
        }
        
        // Set selection if nothing selected
        if (cbServer.Items.Count > 0 && cbServer.SelectedIndex < 0)
        {
            cbServer.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Keeps the manual fields in step with the combo. A file entry fills every field from the file
    /// and locks them; a server entry or non-blank free text is copied into txtServer and unlocks
    /// them.
    /// </summary>
    private void CbServer_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (cbServer.SelectedItem is ServerSelection selection)
        {
             if (!selection.isServer)
             {
                 // Load from dbinit file
                 try 
                 {
                     // If loading fails, only the error is shown; the fields keep their previous
                     // values and enabled state.
                     DbInitFile initFile = DbInitFile.Load(selection.value, Database2.EncryptionKey);
                     txtServer.Text = initFile.Server;
                     txtDatabase.Text = initFile.Database;
                     txtUsername.Text = initFile.Username;
                     txtPassword.Text = initFile.Password;
                     chkWindowsAuth.Checked = false;
                     
                     // Disable editing for dbinit file
                     txtServer.Enabled = false;
                     txtDatabase.Enabled = false;
                     txtUsername.Enabled = false;
                     txtPassword.Enabled = false;
                     chkWindowsAuth.Enabled = false;
                     if (lblServerManual != null) lblServerManual.Visible = false;
                 }
                 catch (Exception ex)
                 {
                     ShowError("Failed to load dbinit file: " + ex.Message);
                 }
             }
             else
             {
                 // It's a server name
                 txtServer.Text = selection.value;
                 
                 // Enable manual inputs
                 txtServer.Enabled = true;
                 // Unlocking also enables username and password even when Windows authentication
                 // is checked, because ChkWindowsAuth_CheckedChanged reapplies its rule only when
                 // the box changes.
                 txtDatabase.Enabled = true;
                 txtUsername.Enabled = true;
                 txtPassword.Enabled = true;
                 chkWindowsAuth.Enabled = true;
                 if (lblServerManual != null) lblServerManual.Visible = true;
             }
        }
        else
        {
            // User typed in it manually 
            if (!string.IsNullOrWhiteSpace(cbServer.Text))
            {
                 txtServer.Text = cbServer.Text;
                 txtServer.Enabled = true;
                 txtDatabase.Enabled = true;
                 txtUsername.Enabled = true;
                 txtPassword.Enabled = true;
                 chkWindowsAuth.Enabled = true;
                 if (lblServerManual != null) lblServerManual.Visible = true;
            }
        }
    }

    /// <summary>
    /// The password is never read here. WindowsAuth defaults to 0 and is applied only when stored
    /// as an integer; 1 checks the box, which through ChkWindowsAuth_CheckedChanged disables the
    /// credential fields.
    /// </summary>
    private void LoadSavedSettings()
    {
        try
        {
            string? database = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "Database", null) as string;
            string? username = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "Username", null) as string;
            object? winAuth = Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "WindowsAuth", 0);

            if (!string.IsNullOrEmpty(database)) txtDatabase.Text = database;
            if (!string.IsNullOrEmpty(username)) txtUsername.Text = username;
            if (winAuth is int i) chkWindowsAuth.Checked = (i == 1);
        }
        catch
        {
            // Ignore registry errors
        }
    }

    /// <summary>
    /// Called only after a successful test. Saves the selected item's value or the typed combo text
    /// as Server, plus database, username and the auth flag as 1 or 0, which LoadSavedSettings
    /// reads back as an int; the password is not stored.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            if (cbServer.SelectedItem is ServerSelection selection)
            {
                Microsoft.Win32.Registry.SetValue(
                    @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "Server", selection.value);
            }
            else if (!string.IsNullOrWhiteSpace(cbServer.Text))
            {
                Microsoft.Win32.Registry.SetValue(
                        @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "Server", cbServer.Text);
            }

            Microsoft.Win32.Registry.SetValue(
                @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "Database", txtDatabase.Text);
            Microsoft.Win32.Registry.SetValue(
                @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "Username", txtUsername.Text);
            Microsoft.Win32.Registry.SetValue(
                @"HKEY_CURRENT_USER\Software\Alravik\FRMigrationUtility", "WindowsAuth", chkWindowsAuth.Checked ? 1 : 0);
        }
        catch
        {
            // Ignore registry errors
        }
    }
}
