/*
 * Runs a face recognition cache migration from a Windows Forms window and shows live progress. The
 * constructor starts a background load of database counts. The Start button resets the timing and
 * estimate state and creates a cancellation source. It then calls RunMigrationAsync, which builds
 * a file logger and FRMigrationProcessor, routes the processor's events onto the UI thread, checks
 * for an existing cache against the overwrite checkbox, and runs the processor. Progress events
 * feed UpdateProgressUI, which keeps a smoothed rate for the remaining-time estimate. Cancel and
 * form closing both act through the shared _cts, which is non-null only while a run is active.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;

namespace FRMigrationUtility
{
    /// <summary>
    /// Every control change must happen on the UI thread. Code that can resume on a pool thread
    /// after ConfigureAwait(false) therefore checks InvokeRequired before touching controls.
    /// </summary>
    public class MigrationForm : Form
    {
        /// <summary>
        /// Set once in the constructor. The same string is used by the statistics queries and
        /// passed to FRMigrationProcessor.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Created when Start is clicked and set back to null in that handler's finally block, so
        /// OnFormClosing treats a non-null value as a run in progress.
        /// </summary>
        private CancellationTokenSource? _cts;

        // UI Controls
        private Label lblTitle;
        private Label lblStatus;
        private Label lblCurrentAction;
        private Label lblProcessed;
        private Label lblSuccess;
        private Label lblFailed;
        private Label lblElapsed;
        private Label lblEstimated;
        private ProgressBar progressBar;
        private RichTextBox txtLog;
        private Button btnStart;
        private Button btnCancel;
        private Button btnClose;
        private Button btnRefreshStats;
        private CheckBox chkOverwrite;

        // Database statistics labels
        private Label lblDbTemplateImages;
        private Label lblDbPersons;
        private Label lblDbCacheStatus;
        private Label lblDbCacheSize;

        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. While running it rewrites the elapsed
        /// label from _startTime once per second.
        /// </summary>
        private System.Windows.Forms.Timer _elapsedTimer;
        private DateTime _startTime;
        /// <summary>
        /// Replaced at the start of each run. It stays null if construction throws, which is why
        /// every use goes through the null-conditional operator.
        /// </summary>
        private MigrationFileLogger? _fileLogger;

        // Tracking for estimated time calculation with rolling average
        private int _lastProcessedCount = 0;
        /// <summary>
        /// Items per second. The first sample seeds it directly. After that, for example, an old
        /// rate of 10/s and a new sample of 20/s give 0.3*20 + 0.7*10 = 13/s.
        /// </summary>
        private double _smoothedRate = 0; // Exponential moving average rate
        private const double EMA_ALPHA = 0.3; // Smoothing factor (0.3 = weighted towards recent samples)
        /// <summary>
        /// Below this count, UpdateProgressUI uses the overall average rate since start, if there
        /// is enough data for it.
        /// </summary>
        private const int MIN_SAMPLES_FOR_ESTIMATE = 3; // Minimum rate samples before showing estimate
        private int _rateSampleCount = 0;
        /// <summary>
        /// Controls how often the label text changes. Rate samples are taken more often, at most
        /// every 2 seconds.
        /// </summary>
        private const int ESTIMATE_UPDATE_INTERVAL_SECONDS = 60; // Update estimate once per minute
        /// <summary>
        /// Time of the last accepted rate sample. Start sets it to the run start, so the first
        /// sample measures from there.
        /// </summary>
        private DateTime _lastEstimateUpdate = DateTime.MinValue;
        /// <summary>
        /// Starts at MinValue, so the first qualifying progress event refreshes the estimate label
        /// straight away.
        /// </summary>
        private DateTime _lastEstimateDisplayUpdate = DateTime.MinValue; // Track when we last updated the display

        /// <summary>
        /// The statistics load is fire-and-forget. LoadDatabaseStatisticsAsync catches its own
        /// exceptions, so discarding the task loses no error reporting.
        /// </summary>
        public MigrationForm(string connectionString)
        {
            _connectionString = connectionString;
            // Must run before the statistics load, because that load writes to the label fields
            // this method assigns.
            InitializeComponent();
            
            // Load database statistics on startup
            _ = LoadDatabaseStatisticsAsync();
        }

        /// <summary>
        /// Builds the layout by hand with absolute pixel positions. Stat boxes are placed at i *
        /// (width + 10) + 10; for example, the fourth small box (i = 3, width 195) starts at x =
        /// 625. Each value label is then found by its Name with Controls.Find. The names in the
        /// tuples must match the strings passed to Find, or the [0] index throws. The timer is
        /// created stopped; BtnStart_Click starts it.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Contoso FR Migration Utility - Face Recognition Cache Builder";
            this.Size = new Size(900, 780);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(30, 30, 46);
            this.ForeColor = Color.FromArgb(205, 214, 244);
            this.Font = new Font("Segoe UI", 10F);

            // Header Panel
            var headerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 100,
                BackColor = Color.FromArgb(49, 50, 68)
            };

            lblTitle = new Label
            {
                Text = "🧠 Contoso Face Recognition Cache Migration",
                Font = new Font("Segoe UI Semibold", 20F),
                ForeColor = Color.FromArgb(137, 180, 250),
                AutoSize = true,
                Location = new Point(20, 15)
            };

            var lblSubtitle = new Label
            {
                Text = "Process Existing images from database, generate embeddings, and store for cache synchronization",
                Font = new Font("Segoe UI", 10F),
                ForeColor = Color.FromArgb(166, 173, 200),
                AutoSize = true,
                Location = new Point(22, 55)
            };

            headerPanel.Controls.Add(lblTitle);
            headerPanel.Controls.Add(lblSubtitle);

            // Database Statistics Panel
            var dbStatsPanel = new Panel
            {
                Location = new Point(20, 110),
                Size = new Size(840, 85),
                BackColor = Color.FromArgb(49, 50, 68)
            };

            var lblDbStatsTitle = new Label
            {
                Text = "📋 Database Statistics",
                Font = new Font("Segoe UI Semibold", 11F),
                ForeColor = Color.FromArgb(180, 190, 254),
                AutoSize = true,
                Location = new Point(10, 8)
            };
            dbStatsPanel.Controls.Add(lblDbStatsTitle);

            // Create mini stat boxes for DB stats
            var dbStatBoxes = new[]
            {
                ("🖼️ Template Images", "lblDbTemplateImages", Color.FromArgb(137, 180, 250)),
                ("👤 Active Persons", "lblDbPersons", Color.FromArgb(203, 166, 247)),
                ("💾 Cache Status", "lblDbCacheStatus", Color.FromArgb(249, 226, 175)),
                ("📦 Cache Size", "lblDbCacheSize", Color.FromArgb(166, 227, 161))
            };

            int smallBoxWidth = 195;
            for (int i = 0; i < dbStatBoxes.Length; i++)
            {
                var (title, labelName, color) = dbStatBoxes[i];
                var box = CreateSmallStatBox(title, labelName, color, i * (smallBoxWidth + 10) + 10, 32, smallBoxWidth);
                dbStatsPanel.Controls.Add(box);
            }

            // Get references to the created labels
            lblDbTemplateImages = (Label)dbStatsPanel.Controls.Find("lblDbTemplateImages", true)[0];
            lblDbPersons = (Label)dbStatsPanel.Controls.Find("lblDbPersons", true)[0];
            lblDbCacheStatus = (Label)dbStatsPanel.Controls.Find("lblDbCacheStatus", true)[0];
            lblDbCacheSize = (Label)dbStatsPanel.Controls.Find("lblDbCacheSize", true)[0];

            // Refresh button for DB stats
            btnRefreshStats = new Button
            {
                Text = "🔄",
                Location = new Point(800, 5),
                Size = new Size(30, 26),
                BackColor = Color.FromArgb(69, 71, 90),
                ForeColor = Color.FromArgb(205, 214, 244),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9F),
                Cursor = Cursors.Hand
            };
            btnRefreshStats.FlatAppearance.BorderSize = 0;
            btnRefreshStats.Click += async (s, e) => await LoadDatabaseStatisticsAsync();
            dbStatsPanel.Controls.Add(btnRefreshStats);

            // Stats Panel
            var statsPanel = new Panel
            {
                Location = new Point(20, 205),
                Size = new Size(840, 100),
                BackColor = Color.FromArgb(49, 50, 68)
            };

            var statBoxes = new[]
            {
                ("📊 Processed", "lblProcessed", Color.FromArgb(137, 180, 250)),
                ("✅ Success", "lblSuccess", Color.FromArgb(166, 227, 161)),
                ("❌ Failed", "lblFailed", Color.FromArgb(243, 139, 168)),
                ("⏱️ Elapsed", "lblElapsed", Color.FromArgb(249, 226, 175)),
                ("⏳ Estimated", "lblEstimated", Color.FromArgb(203, 166, 247))
            };

            int boxWidth = 156;
            for (int i = 0; i < statBoxes.Length; i++)
            {
                var (title, labelName, color) = statBoxes[i];
                var box = CreateStatBox(title, labelName, color, i * (boxWidth + 10) + 10, 10, boxWidth);
                statsPanel.Controls.Add(box);
            }

            // Get references to the created labels
            lblProcessed = (Label)statsPanel.Controls.Find("lblProcessed", true)[0];
            lblSuccess = (Label)statsPanel.Controls.Find("lblSuccess", true)[0];
            lblFailed = (Label)statsPanel.Controls.Find("lblFailed", true)[0];
            lblElapsed = (Label)statsPanel.Controls.Find("lblElapsed", true)[0];
            lblEstimated = (Label)statsPanel.Controls.Find("lblEstimated", true)[0];

            // Initialize estimated label with placeholder
            lblEstimated.Text = "--:--:--";

            this.Controls.Add(dbStatsPanel);

            // Status Label
            lblStatus = new Label
            {
                Text = "Ready to start migration",
                Location = new Point(20, 320),
                Size = new Size(840, 25),
                Font = new Font("Segoe UI Semibold", 11F),
                ForeColor = Color.FromArgb(205, 214, 244)
            };

            // Progress Bar
            progressBar = new ProgressBar
            {
                Location = new Point(20, 350),
                Size = new Size(840, 25),
                Style = ProgressBarStyle.Continuous,
                Maximum = 100,
                Value = 0
            };

            // Current Action Label
            lblCurrentAction = new Label
            {
                Text = "",
                Location = new Point(20, 380),
                Size = new Size(840, 20),
                ForeColor = Color.FromArgb(166, 173, 200),
                Font = new Font("Segoe UI", 9F)
            };

            // Checkbox
            chkOverwrite = new CheckBox
            {
                Text = "Overwrite existing cache if present",
                Location = new Point(20, 408),
                AutoSize = true,
                ForeColor = Color.FromArgb(205, 214, 244),
                Checked = false
            };

            // Log Area
            var lblLogTitle = new Label
            {
                Text = "Activity Log",
                Location = new Point(20, 438),
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 10F),
                ForeColor = Color.FromArgb(166, 173, 200)
            };

            txtLog = new RichTextBox
            {
                Location = new Point(20, 463),
                Size = new Size(840, 220),
                BackColor = Color.FromArgb(24, 24, 37),
                ForeColor = Color.FromArgb(205, 214, 244),
                Font = new Font("Cascadia Code", 9F),
                BorderStyle = BorderStyle.None,
                ReadOnly = true,
                WordWrap = true
            };

            // Buttons
            btnStart = new Button
            {
                Text = "▶ Start Migration",
                Location = new Point(510, 695),
                Size = new Size(150, 42),
                BackColor = Color.FromArgb(166, 227, 161),
                ForeColor = Color.FromArgb(30, 30, 46),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10F),
                Cursor = Cursors.Hand
            };
            btnStart.FlatAppearance.BorderSize = 0;
            btnStart.Click += BtnStart_Click;

            btnCancel = new Button
            {
                Text = "⏹ Cancel",
                Location = new Point(670, 695),
                Size = new Size(100, 42),
                BackColor = Color.FromArgb(243, 139, 168),
                ForeColor = Color.FromArgb(30, 30, 46),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 10F),
                Cursor = Cursors.Hand,
                Enabled = false
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += BtnCancel_Click;

            btnClose = new Button
            {
                Text = "Close",
                Location = new Point(780, 695),
                Size = new Size(80, 42),
                BackColor = Color.FromArgb(69, 71, 90),
                ForeColor = Color.FromArgb(205, 214, 244),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10F),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => this.Close();

            // Add controls
            this.Controls.Add(headerPanel);
            this.Controls.Add(statsPanel);
            this.Controls.Add(lblStatus);
            this.Controls.Add(progressBar);
            this.Controls.Add(lblCurrentAction);
            this.Controls.Add(chkOverwrite);
            this.Controls.Add(lblLogTitle);
            this.Controls.Add(txtLog);
            this.Controls.Add(btnStart);
            this.Controls.Add(btnCancel);
            this.Controls.Add(btnClose);

            // Elapsed time timer
            _elapsedTimer = new System.Windows.Forms.Timer();
            _elapsedTimer.Interval = 1000;
            _elapsedTimer.Tick += (s, e) =>
            {
                var elapsed = DateTime.Now - _startTime;
                lblElapsed.Text = $"{elapsed:hh\\:mm\\:ss}";
                
                // Don't update estimated time here - it updates only every 60 seconds in ProgressChanged
            };
        }

        /// <summary>
        /// Builds an 80-pixel-high panel holding a small title and a large value label. The value
        /// label starts at "0".
        /// </summary>
        private Panel CreateStatBox(string title, string valueLabelName, Color valueColor, int x, int y, int width)
        {
            var panel = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(width, 80),
                BackColor = Color.FromArgb(30, 30, 46)
            };

            var lblTitle = new Label
            {
                Text = title,
                Location = new Point(10, 10),
                AutoSize = true,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.FromArgb(166, 173, 200)
            };

            // The Name is the only link back to the form's field. InitializeComponent looks the
            // label up by this name.
            var lblValue = new Label
            {
                Name = valueLabelName,
                Text = "0",
                Location = new Point(10, 35),
                Size = new Size(width - 20, 35),
                Font = new Font("Segoe UI Semibold", 20F),
                ForeColor = valueColor
            };

            panel.Controls.Add(lblTitle);
            panel.Controls.Add(lblValue);

            return panel;
        }

        /// <summary>
        /// Smaller variant for the database panel. Its value starts as "Loading..." until the
        /// statistics arrive.
        /// </summary>
        private Panel CreateSmallStatBox(string title, string valueLabelName, Color valueColor, int x, int y, int width)
        {
            var panel = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(width, 45),
                BackColor = Color.FromArgb(30, 30, 46)
            };

            var lblTitle = new Label
            {
                Text = title,
                Location = new Point(8, 5),
                AutoSize = true,
                Font = new Font("Segoe UI", 8F),
                ForeColor = Color.FromArgb(166, 173, 200)
            };

            var lblValue = new Label
            {
                Name = valueLabelName,
                Text = "Loading...",
                Location = new Point(8, 23),
                Size = new Size(width - 16, 20),
                Font = new Font("Segoe UI Semibold", 11F),
                ForeColor = valueColor
            };

            panel.Controls.Add(lblTitle);
            panel.Controls.Add(lblValue);

            return panel;
        }

        /// <summary>
        /// Called from the constructor and the refresh button. It marks all four labels as loading
        /// and disables the refresh button so loads cannot overlap. It then runs three queries on
        /// the thread pool and hands the result to UpdateDatabaseStatsUI.
        /// </summary>
        private async Task LoadDatabaseStatisticsAsync()
        {
            // Both current callers are on the UI thread. The branch lets the method also be called
            // from another thread.
            if (InvokeRequired)
            {
                Invoke(new Action(() =>
                {
                    btnRefreshStats.Enabled = false;
                    lblDbTemplateImages.Text = "Loading...";
                    lblDbPersons.Text = "Loading...";
                    lblDbCacheStatus.Text = "Loading...";
                    lblDbCacheSize.Text = "Loading...";
                }));
            }
            else
            {
                btnRefreshStats.Enabled = false;
                lblDbTemplateImages.Text = "Loading...";
                lblDbPersons.Text = "Loading...";
                lblDbCacheStatus.Text = "Loading...";
                lblDbCacheSize.Text = "Loading...";
            }

            try
            {
                // Task.Run keeps the synchronous ADO.NET calls off the UI thread. The three
                // commands run one after another on a single open connection.
                var stats = await Task.Run(() =>
                {
                    using var conn = new SqlConnection(_connectionString);
                    conn.Open();

                    var result = new DatabaseStats();

                    // Count template images of active persons
                    using (var cmd = new SqlCommand(@"
                        SELECT COUNT(*) FROM TemplateImages ti WITH(NOLOCK)
                        INNER JOIN Persons p WITH(NOLOCK) ON p.PersonGUID = ti.PersonGUID
                        WHERE DATALENGTH(ti.Image) > 30
                          AND p.IsActive <> 0
                          AND p.Category NOT LIKE '%Cheating Devices%'
                          AND p.Category NOT LIKE '%Deleted%'", conn))
                    {
                        cmd.CommandTimeout = 60;
                        // COUNT(*) returns an int, so a direct cast works. It counts images of
                        // active persons whose image data is longer than 30 bytes, skipping
                        // categories matching either excluded pattern.
                        result.TemplateImageCount = (int)cmd.ExecuteScalar();
                    }

                    // Count active persons with templates (PersonID for UI display)
                    using (var cmd = new SqlCommand(@"
                        SELECT COUNT(DISTINCT p.PersonID) FROM Persons p WITH(NOLOCK)
                        INNER JOIN TemplateImages ti WITH(NOLOCK) ON p.PersonGUID = ti.PersonGUID
                        WHERE DATALENGTH(ti.Image) > 30
                          AND p.IsActive <> 0
                          AND p.Category NOT LIKE '%Cheating Devices%'
                          AND p.Category NOT LIKE '%Deleted%'", conn))
                    {
                        cmd.CommandTimeout = 60;
                        // Uses the same filter but counts distinct PersonID values, so a person
                        // with several qualifying images counts once.
                        result.PersonCount = (int)cmd.ExecuteScalar();
                    }

                    // Check cache existence and size
                    using (var cmd = new SqlCommand(@"
                        SELECT DATALENGTH(Blob) FROM SystemConfigurationBlobs 
                        WHERE Name = 'LocalFRCache' AND Blob IS NOT NULL", conn))
                    {
                        // ExecuteScalar gives null when no row matches and DBNull for a null
                        // value. Either case leaves CacheExists false and the size at 0.
                        var cacheSize = cmd.ExecuteScalar();
                        if (cacheSize != null && cacheSize != DBNull.Value)
                        {
                            result.CacheExists = true;
                            // DATALENGTH can return int or bigint depending on the column type.
                            // Convert.ToInt64 accepts both, where a direct cast to long would not.
                            result.CacheSizeBytes = Convert.ToInt64(cacheSize);
                        }
                    }

                    return result;
                }).ConfigureAwait(false);

                // After ConfigureAwait(false) this continuation usually runs on a pool thread.
                // Invoke blocks until the labels are updated.
                if (InvokeRequired)
                {
                    Invoke(new Action(() => UpdateDatabaseStatsUI(stats)));
                }
                else
                {
                    UpdateDatabaseStatsUI(stats);
                }
            }
            catch (Exception ex)
            {
                // Any failure (connection, timeout or cast) sets all four labels to "Error" and
                // logs the message. Nothing is rethrown, so the fire-and-forget caller never sees
                // an exception.
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        lblDbTemplateImages.Text = "Error";
                        lblDbPersons.Text = "Error";
                        lblDbCacheStatus.Text = "Error";
                        lblDbCacheSize.Text = "Error";
                        LogMessage($"Failed to load database statistics: {ex.Message}", Color.FromArgb(243, 139, 168));
                    }));
                }
                else
                {
                    lblDbTemplateImages.Text = "Error";
                    lblDbPersons.Text = "Error";
                    lblDbCacheStatus.Text = "Error";
                    lblDbCacheSize.Text = "Error";
                    LogMessage($"Failed to load database statistics: {ex.Message}", Color.FromArgb(243, 139, 168));
                }
            }
            finally
            {
                // Re-enables refresh whether the load succeeded or failed.
                if (InvokeRequired)
                {
                    Invoke(new Action(() => btnRefreshStats.Enabled = true));
                }
                else
                {
                    btnRefreshStats.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread. Sizes use binary units: 3,500,000 bytes becomes "3.34 MB",
        /// 5,000 bytes "4.9 KB", and 900 bytes "900 B".
        /// </summary>
        private void UpdateDatabaseStatsUI(DatabaseStats stats)
        {
            lblDbTemplateImages.Text = $"{stats.TemplateImageCount:N0}";
            lblDbPersons.Text = $"{stats.PersonCount:N0}";

            // The status label's color is set in both branches, so a later refresh always replaces
            // the color from an earlier one.
            if (stats.CacheExists)
            {
                lblDbCacheStatus.Text = "✓ Exists";
                lblDbCacheStatus.ForeColor = Color.FromArgb(166, 227, 161);

                if (stats.CacheSizeBytes >= 1048576)
                {
                    lblDbCacheSize.Text = $"{stats.CacheSizeBytes / 1048576.0:N2} MB";
                }
                else if (stats.CacheSizeBytes >= 1024)
                {
                    lblDbCacheSize.Text = $"{stats.CacheSizeBytes / 1024.0:N1} KB";
                }
                else
                {
                    lblDbCacheSize.Text = $"{stats.CacheSizeBytes} B";
                }
            }
            else
            {
                lblDbCacheStatus.Text = "✗ Not Found";
                lblDbCacheStatus.ForeColor = Color.FromArgb(243, 139, 168);
                lblDbCacheSize.Text = "N/A";
            }

            // Log the stats
            LogMessage($"Database: {stats.TemplateImageCount:N0} images, {stats.PersonCount:N0} persons, Cache: {(stats.CacheExists ? "exists" : "not found")}", 
                Color.FromArgb(166, 173, 200));
        }

        /// <summary>
        /// Filled on the background thread and passed to the UI thread. Its defaults of false and 0
        /// represent "no cache".
        /// </summary>
        private class DatabaseStats
        {
            public int TemplateImageCount { get; set; }
            public int PersonCount { get; set; }
            public bool CacheExists { get; set; }
            public long CacheSizeBytes { get; set; }
        }

        /// <summary>
        /// An async void handler, so nothing awaits it. Every exception from the run must be caught
        /// here. Start, overwrite and refresh are disabled so no second run or option change can
        /// happen mid-run.
        /// </summary>
        private async void BtnStart_Click(object? sender, EventArgs e)
        {
            btnStart.Enabled = false;
            btnCancel.Enabled = true;
            chkOverwrite.Enabled = false;
            btnRefreshStats.Enabled = false;
            
            // Disposes any leftover source before replacing it. Normally the previous run's
            // finally has already cleared it.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            
            // Start time and sample baseline share the same instant, so the first rate sample
            // covers the time since start.
            _startTime = DateTime.Now;
            _lastEstimateUpdate = DateTime.Now;
            _elapsedTimer?.Start();

            // Reset rolling average for estimation
            _lastProcessedCount = 0;
            _smoothedRate = 0;
            _rateSampleCount = 0;

            // Reset UI
            lblProcessed.Text = "0";
            lblSuccess.Text = "0";
            lblFailed.Text = "0";
            lblElapsed.Text = "00:00:00";
            lblEstimated.Text = "Calculating...";
            progressBar.Value = 0;

            try
            {
                // RunMigrationAsync resumes with ConfigureAwait(false), so the catch and finally
                // blocks below may run off the UI thread. That is why each one branches on
                // InvokeRequired.
                await RunMigrationAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the run with a yellow status instead of the red failure
                // status.
                _fileLogger?.Log("Migration cancelled by user", "SESSION");
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        LogMessage("Migration cancelled by user.", Color.FromArgb(249, 226, 175));
                        lblStatus.Text = "Migration cancelled";
                        lblStatus.ForeColor = Color.FromArgb(249, 226, 175);
                    }));
                }
                else
                {
                    LogMessage("Migration cancelled by user.", Color.FromArgb(249, 226, 175));
                    lblStatus.Text = "Migration cancelled";
                    lblStatus.ForeColor = Color.FromArgb(249, 226, 175);
                }
            }
            catch (Exception ex)
            {
                // Log the error
                _fileLogger?.LogError("Migration failed", ex);
                
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        LogMessage($"Migration failed: {ex.Message}", Color.FromArgb(243, 139, 168));
                        // The inner exception's message is shown on its own line when one exists.
                        if (ex.InnerException != null)
                            LogMessage($"Details: {ex.InnerException.Message}", Color.FromArgb(243, 139, 168));
                        
                        lblStatus.Text = "Migration failed";
                        lblStatus.ForeColor = Color.FromArgb(243, 139, 168);
                    }));
                }
                else
                {
                    LogMessage($"Migration failed: {ex.Message}", Color.FromArgb(243, 139, 168));
                    if (ex.InnerException != null)
                        LogMessage($"Details: {ex.InnerException.Message}", Color.FromArgb(243, 139, 168));
                    
                    lblStatus.Text = "Migration failed";
                    lblStatus.ForeColor = Color.FromArgb(243, 139, 168);
                }
            }
            finally
            {
                // Restores the controls on success, cancellation or failure. Invoke is
                // synchronous, so the UI is restored before _cts is cleared.
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        _elapsedTimer?.Stop();
                        btnStart.Enabled = true;
                        btnCancel.Enabled = false;
                        chkOverwrite.Enabled = true;
                        btnRefreshStats.Enabled = true;
                    }));
                }
                else
                {
                    _elapsedTimer?.Stop();
                    btnStart.Enabled = true;
                    btnCancel.Enabled = false;
                    chkOverwrite.Enabled = true;
                    btnRefreshStats.Enabled = true;
                }
                
                // Setting _cts to null is what tells OnFormClosing that no run is active.
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Only signals the token. The run ends once the processor observes it, and
        /// BtnStart_Click's finally then resets the buttons. Disabling Cancel prevents repeated
        /// requests.
        /// </summary>
        private void BtnCancel_Click(object? sender, EventArgs e)
        {
            _cts?.Cancel();
            btnCancel.Enabled = false;
            _fileLogger?.Log("Cancellation requested by user", "SESSION");
            LogMessage("Cancellation requested...", Color.FromArgb(249, 226, 175));
        }

        /// <summary>
        /// Steps run in order: logger, processor, event subscriptions, cache check, then the full
        /// run. An early return for an existing cache is not an error, so the caller's finally
        /// still resets the controls.
        /// </summary>
        private async Task RunMigrationAsync(CancellationToken ct)
        {
            // Initialize file logger within the async context (not in button click)
            try
            {
                // A logger failure is only reported as a warning. The run continues with a null
                // logger.
                _fileLogger = new MigrationFileLogger();
                _fileLogger.Log("Migration session started", "SESSION");
            }
            catch (Exception ex)
            {
                // If file logging fails, continue without it
                LogMessage($"Warning: Could not initialize file logging: {ex.Message}", Color.FromArgb(249, 226, 175));
            }

            // The processor receives the logger even when it is null.
            var processor = new FRMigrationProcessor(_connectionString, _fileLogger);

            // Events may arrive on worker threads. BeginInvoke posts the UI update without
            // blocking the processor, and posted calls run in the order they were posted.
            processor.ProgressChanged += (s, args) =>
            {
                if (InvokeRequired)
                    BeginInvoke(new Action(() => UpdateProgressUI(args)));
                else
                    UpdateProgressUI(args);
            };

            processor.LogMessage += (s, args) =>
            {
                if (InvokeRequired)
                    BeginInvoke(new Action(() => LogMessage(args.Message, args.Color)));
                else
                    LogMessage(args.Message, args.Color);
            };

            UpdateStatus("Checking existing cache...");
            _fileLogger?.Log("Checking for existing LocalFRCache in database", "MIGRATION");
            
            // Check if cache already exists and process on background thread
            bool cacheExists = await processor.CheckCacheExistsAsync(ct).ConfigureAwait(false);
            // With a cache present and overwrite unchecked, the method returns before any
            // processing, and the status stays on the warning text.
            if (cacheExists && !chkOverwrite.Checked)
            {
                _fileLogger?.Log("LocalFRCache already exists - migration aborted (overwrite not enabled)", "MIGRATION");
                LogMessage("LocalFRCache already exists in database. Check 'Overwrite' to replace it.", Color.FromArgb(249, 226, 175));
                UpdateStatus("Cache already exists - enable overwrite to continue");
                return;
            }

            if (cacheExists)
            {
                _fileLogger?.Log("Existing LocalFRCache will be overwritten", "MIGRATION");
                LogMessage("Existing cache will be overwritten.", Color.FromArgb(249, 226, 175));
            }

            UpdateStatus("Starting migration...");
            _fileLogger?.Log("=== FR Migration Started ===", "MIGRATION");
            LogMessage("=== FR Migration Started ===", Color.FromArgb(137, 180, 250));

            // CRITICAL: Run migration on background thread to prevent UI freeze
            // ConfigureAwait(false) ensures continuation runs on thread pool, not UI thread
            await processor.RunMigrationAsync(ct, chkOverwrite.Checked).ConfigureAwait(false);

            // Reached only if the processor returned without throwing. UpdateStatus resets the
            // color to normal, so the green color must be posted after it; queued order keeps
            // green last.
            UpdateStatus("Migration completed successfully!");
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => lblStatus.ForeColor = Color.FromArgb(166, 227, 161)));
            }
            else
            {
                lblStatus.ForeColor = Color.FromArgb(166, 227, 161);
            }
            LogMessage("=== Migration Complete ===", Color.FromArgb(166, 227, 161));
            _fileLogger?.Log("Migration session completed successfully", "SESSION");
        }

        /// <summary>
        /// Runs on the UI thread. Counts and current action change on every event. The rate is
        /// sampled at most every 2 seconds, and the estimate text changes at most every 60 seconds.
        /// </summary>
        private void UpdateProgressUI(ProgressEventArgs args)
        {
            lblProcessed.Text = args.Processed.ToString("N0");
            lblSuccess.Text = args.Success.ToString("N0");
            lblFailed.Text = args.Failed.ToString("N0");

            if (args.Total > 0)
            {
                // Multiplying by 100.0 first avoids integer truncation. For example, 250 of 1000
                // gives 25. Math.Min keeps the bar within range if Processed exceeds Total.
                int percent = (int)((args.Processed * 100.0) / args.Total);
                progressBar.Value = Math.Min(percent, 100);
            }

            // Update remaining time estimate with smoothed rolling average
            if (args.Processed > 0 && args.Total > args.Processed)
            {
                var now = DateTime.Now;
                var elapsed = now - _startTime;
                
                // Update rate calculation at most once every two seconds for smoothing
                var timeSinceLastUpdate = (now - _lastEstimateUpdate).TotalSeconds;
                // A sample is taken only if time has passed and the count has advanced. For
                // example, 2.5 s after the last sample with the count going from 100 to 150, the
                // instant rate is 20/s.
                if (timeSinceLastUpdate >= 2 && args.Processed > _lastProcessedCount)
                {
                    var recentTime = (now - _lastEstimateUpdate).TotalSeconds;
                    var recentProcessed = args.Processed - _lastProcessedCount;

                    if (recentTime > 0 && recentProcessed > 0)
                    {
                        // Calculate instantaneous rate
                        double instantRate = recentProcessed / recentTime;
                        
                        // Apply exponential moving average: rate = alpha * new + (1 - alpha) * old
                        if (_rateSampleCount == 0)
                        {
                            // Seeding with the first sample avoids starting the average from 0,
                            // which would understate the rate for several samples.
                            _smoothedRate = instantRate;
                        }
                        else
                        {
                            _smoothedRate = (EMA_ALPHA * instantRate) + ((1 - EMA_ALPHA) * _smoothedRate);
                        }
                        
                        // The counter and the baseline move only when a sample is accepted.
                        // Rejected events keep measuring from the previous sample.
                        _rateSampleCount++;
                        _lastEstimateUpdate = now;
                        _lastProcessedCount = args.Processed;
                    }
                }

                // ONLY update the estimated time display once per minute (every 60 seconds)
                var timeSinceDisplayUpdate = (now - _lastEstimateDisplayUpdate).TotalSeconds;
                // For example, a smoothed rate of 13/s with 10,000 total and 2,200 processed gives
                // 7,800 / 13 = 600 s, shown as 00:10:00.
                if (timeSinceDisplayUpdate >= ESTIMATE_UPDATE_INTERVAL_SECONDS)
                {
                    // Use smoothed rate if we have enough samples, otherwise fall back to overall average
                    double effectiveRate = 0;
                    bool canEstimate = false;

                    // Without three samples, the overall average is used once 10 s have passed and
                    // 20 items are done. For example, 60 items in 30 s gives 2/s.
                    if (_rateSampleCount >= MIN_SAMPLES_FOR_ESTIMATE && _smoothedRate > 0)
                    {
                        // Use smoothed rate - most stable
                        effectiveRate = _smoothedRate;
                        canEstimate = true;
                    }
                    else if (elapsed.TotalSeconds >= 10 && args.Processed >= 20)
                    {
                        // Fallback: use overall average after enough data
                        effectiveRate = args.Processed / elapsed.TotalSeconds;
                        canEstimate = effectiveRate > 0;
                    }

                    if (canEstimate)
                    {
                        int remaining = args.Total - args.Processed;
                        double estimatedSeconds = remaining / effectiveRate;

                        // The custom hh specifier shows only the hours part of a TimeSpan, so
                        // whole days are not displayed.
                        var estimatedTime = TimeSpan.FromSeconds(Math.Max(0, estimatedSeconds));
                        lblEstimated.Text = $"{estimatedTime:hh\\:mm\\:ss}";
                    }
                    else
                    {
                        // Still collecting data - show meaningful status based on elapsed time
                        if (elapsed.TotalSeconds < 6 || args.Processed < 5)
                        {
                            // Before 6 seconds or 5 items it shows "Calculating..."; after that,
                            // without an estimate, it shows dashes.
                            lblEstimated.Text = "Calculating...";
                        }
                        else
                        {
                            lblEstimated.Text = "--:--:--";
                        }
                    }
                    // Updated even when no estimate was shown, so the next attempt waits a full
                    // interval.
                    _lastEstimateDisplayUpdate = now;
                }
            }
            else if (args.Processed >= args.Total && args.Total > 0)
            {
                // Migration complete - show zero
                lblEstimated.Text = "00:00:00";
            }
            else
            {
                // Covers no items processed yet, and a Total of 0.
                lblEstimated.Text = "--:--:--";
            }

            // Set on every event, unlike the estimate.
            lblCurrentAction.Text = args.CurrentAction;
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-posts itself and returns. It
        /// always resets the color, so a custom color must be applied after it.
        /// </summary>
        private void UpdateStatus(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateStatus(message)));
                return;
            }
            lblStatus.Text = message;
            lblStatus.ForeColor = Color.FromArgb(205, 214, 244); // Reset to normal color
        }

        /// <summary>
        /// Uses the same re-post pattern as UpdateStatus. Moving SelectionStart to the end before
        /// each SelectionColor makes the color apply only to the text appended next: a grey
        /// timestamp, then the message in the given color.
        /// </summary>
        private void LogMessage(string message, Color color)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => LogMessage(message, color)));
                return;
            }

            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = Color.FromArgb(88, 91, 112);
            txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] ");

            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.SelectionColor = color;
            txtLog.AppendText(message + Environment.NewLine);

            // Keeps the newest line in view.
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Asks for confirmation only while a run is active and not already cancelled. Choosing No
        /// keeps the form open. Choosing Yes cancels the token and closes without waiting for the
        /// run to finish.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                var result = MessageBox.Show(
                    "Migration is in progress. Are you sure you want to cancel and close?",
                    "Confirm Close",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                _cts.Cancel();
                _fileLogger?.Log("Migration cancelled by user closing the form", "SESSION");
            }

            // The timer and logger are disposed on every close, whether or not a run was active.
            _elapsedTimer?.Dispose();
            _fileLogger?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
