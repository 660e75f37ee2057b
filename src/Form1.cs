/*
 * Shows an embedded logo and a looping embedded sound behind one button, and on click compares the
 * version text stored in version.txt with one fetched from the configured base URL, then starts
 * the local executable or downloads a fresh one, starts it and exits. Control runs from the click
 * handler through GetFileContentAsync to either Process.Start or DownloadFileAsync, whose
 * completion handler writes the new version. InitializeComponent must run first, since it creates
 * the controls, the player and the image that OnLoad, OnPaint and the click handler use. The
 * resize handlers keep the client area at aspectRatio, and every paint re-sizes and re-places the
 * button.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Reflection;
using System.Media;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace velleDor
{
    public class Form1 : Form
    {
        /// <summary>
        /// Set once in InitializeComponent and drawn by OnPaint, which skips drawing while it is
        /// null.
        /// </summary>
        private Image backgroundImage;
        private ProgressBar downloadProgressBar;
        private Label progressLabel;
        /// <summary>
        /// Assigned when the embedded sound is found, and stopped by the click handler before the
        /// version check.
        /// </summary>
        private SoundPlayer player;
        /// <summary>
        /// Width divided by height, used by OnResize and OnResizeEnd to derive one side from the
        /// other.
        /// </summary>
        private float aspectRatio;
        private Button playGameButton;
        private System.ComponentModel.IContainer components = null;
        
        public Form1()
        {
          // All setup happens in InitializeComponent, including starting the looping sound and
          // loading the image.
          InitializeComponent();
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Reads a manifest resource into a Bitmap. A missing resource throws
        /// FileNotFoundException, and InitializeComponent does not catch it, so the form's
        /// construction fails.
        /// </summary>
        private Image LoadEmbeddedImage(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException($"Resource '{resourceName}' not found.");
                }

                return new Bitmap(Image.FromStream(stream)); // a copy, as an image from a stream needs the stream kept open
            }
        }
        
        /// <summary>
        /// Errors here are shown in a message box rather than thrown, so the form still builds
        /// without sound. Load reads the whole WAV before PlayLooping starts it.
        /// </summary>
        private void PlayEmbeddedSoundAsync()
        {
          try
          {
              Assembly assembly = Assembly.GetExecutingAssembly();
              string resourceName = "velleDor.Assets.song_guild_hall_intro.wav";
  
              using (Stream stream = assembly.GetManifestResourceStream(resourceName))
              {
                  if (stream != null)
                  {
                      using (player = new SoundPlayer(stream))
                      {
                          player.Load();
                          player.PlayLooping();
                      }
                  }
                  else
                  {
                      MessageBox.Show("Audio resource not found!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                  }
              }
          }
          catch (Exception ex)
          {
              MessageBox.Show($"Error playing sound: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
          }
        }
        
        /// <summary>
        /// Starts the download on a pool thread and returns at once, so the click handler carries
        /// on while the transfer runs.
        /// </summary>
        private void DownloadFileAsync(string url, string savePath, string versionPath, string version)
        {
            // Runs on the UI thread before Task.Run, so the progress controls appear before the
            // first progress event.
            downloadProgressBar.Visible = true;
            progressLabel.Visible = true;

            Task.Run(() =>
            {
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        // WebClient raises its events off the UI thread, so each control update is
                        // marshalled back through Invoke.
                        this.Invoke(new MethodInvoker(() =>
                        {
                            downloadProgressBar.Value = e.ProgressPercentage;
                            progressLabel.Text = $"Downloading raldeTia.com: {e.ProgressPercentage}%";
                        }));
                    };

                    client.DownloadFileCompleted += (s, e) =>
                    {
                        this.Invoke(new MethodInvoker(() =>
                        {
                            // The version file is written only on this path, so after a failed
                            // download version.txt keeps the old value and the next click
                            // downloads again.
                            if (e.Error == null && File.Exists(savePath))
                            {
                                File.WriteAllText(versionPath, version); // Save the new version once its file is whole
                                MessageBox.Show("Download complete!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                System.Diagnostics.Process.Start(savePath);
                                Application.Exit();
                            }
                            else
                            {
                                MessageBox.Show(e.Error != null ? $"Download failed: {e.Error.Message}" : "Downloaded file is invalid or corrupted.", 
                                                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }));
                    };

                    try
                    {
                        // Errors thrown while starting, such as a malformed URL rejected by the
                        // Uri constructor, land in the catch below, which hides the progress
                        // controls again.
                        client.DownloadFileAsync(new Uri(url), savePath);
                    }
                    catch (Exception ex)
                    {
                        this.Invoke(new MethodInvoker(() =>
                        {
                            downloadProgressBar.Visible = false;
                            progressLabel.Visible = false;
                            MessageBox.Show($"Error downloading the file: {ex.Message}", "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }));
                    }
                }
            });
        }
        
        /// <summary>
        /// The order matters: the sound and icon come first, then the background image, then the
        /// controls, which are created and positioned between SuspendLayout and ResumeLayout. The
        /// button's fixed location and size are overwritten later by CenterAndScaleButton from
        /// OnLoad and OnPaint.
        /// </summary>
        private void InitializeComponent()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            
            PlayEmbeddedSoundAsync();
            
            string resourceName = "velleDor.Assets.favicon.ico";

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    this.Icon = new Icon(stream);
                }
                else
                {
                    MessageBox.Show("Icon not found!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            
            backgroundImage = LoadEmbeddedImage("velleDor.Assets.bdcomlogo.png");

            this.BackColor = Color.Black;
            
            this.StartPosition = FormStartPosition.CenterScreen;

            this.DoubleBuffered = true;

            this.playGameButton = new Button();
            this.SuspendLayout();
            
            this.aspectRatio = 1.0f; // the square ClientSize set below

            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            
            this.downloadProgressBar = new ProgressBar();
            this.progressLabel = new Label();
            
            this.progressLabel.Location = new System.Drawing.Point(65, 250);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(220, 20);
            this.progressLabel.Text = "";
            this.progressLabel.Text = "Downloading raldeTia.com";
            this.progressLabel.BackColor = Color.Black;
            this.progressLabel.ForeColor = Color.White;
            this.progressLabel.Visible = false;
            this.progressLabel.Font = new Font("Arial", 7, FontStyle.Bold);
            
            this.downloadProgressBar.Location = new System.Drawing.Point(0, 262);
            this.downloadProgressBar.Name = "downloadProgressBar";
            this.downloadProgressBar.Size = new System.Drawing.Size(300, 12);
            this.downloadProgressBar.Visible = false;
            this.downloadProgressBar.ForeColor = System.Drawing.Color.White;
            
            this.playGameButton.Location = new System.Drawing.Point(120, 100);
            this.playGameButton.Name = "playGameButton";
            this.playGameButton.Size = new System.Drawing.Size(200, 50);
            this.playGameButton.TabIndex = 0;
            this.playGameButton.Text = "Play Game";
            this.playGameButton.UseVisualStyleBackColor = true;
            this.playGameButton.Click += new System.EventHandler(this.playGameButton_Click);
            this.playGameButton.ForeColor = System.Drawing.Color.White;
            this.playGameButton.BackColor = System.Drawing.Color.Black;
            this.playGameButton.AutoSize = true;
            
            this.ClientSize = new System.Drawing.Size(300, 300);
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            this.Controls.Add(this.playGameButton);
            this.Controls.Add(this.downloadProgressBar);
            this.Controls.Add(this.progressLabel);
            this.Name = "LordaNexPatcher";
            this.Text = "LordaNexPatcher";
            this.ResumeLayout(false);
        }


        public void test()
        {
          InitializeComponent();
        }



        /// <summary>
        /// Scales the image by the smaller of the two ratios so it fits both ways. Example: a
        /// 600x300 image in a 300x300 client gives ratios 0.5 and 1.0, so it is drawn 300x150 at x
        /// 0, and with a 50-pixel button y is (150 - 50 - 20) / 2 = 40.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            // Check if the background image exists
            if (backgroundImage != null)
            {
                e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;

                // Get the background scaling ratios
                float widthRatio = (float)this.ClientSize.Width / backgroundImage.Width;
                float heightRatio = (float)this.ClientSize.Height / backgroundImage.Height;

                // Apply the smaller scaling ratio, maintaining the aspect ratio
                float scaleRatio = Math.Min(widthRatio, heightRatio);

                // Calculate the new width and height of the background image
                int newWidth = (int)(backgroundImage.Width * scaleRatio);
                int newHeight = (int)(backgroundImage.Height * scaleRatio);

                // Calculate the position to center the background image in the form
                int imageX = (this.ClientSize.Width - newWidth) / 2;
                int imageY = ((this.ClientSize.Height - newHeight) - this.playGameButton.Height - 20) / 2;

                // Draw the background image with the new size
                e.Graphics.DrawImage(backgroundImage, imageX, imageY, newWidth, newHeight);

                // Now dynamically calculate the button size and position based on the background size
                CenterAndScaleButton(newWidth, newHeight);
            }

            base.OnPaint(e);
        }

        /// <summary>
        /// The button is half the client width and placed at a quarter of it, which centres it. Its
        /// height grows with width, e.g. 50 * 300 / 800 = 18 at width 300, but never below the
        /// button's preferred height. When the target y would push it past the bottom, it is
        /// clamped to the bottom edge, then raised 30 pixels.
        /// </summary>
        private void CenterAndScaleButton(int backgroundWidth, int backgroundHeight)
        {
            // Dynamically calculate the button size based on the window size
            int buttonWidth = this.ClientSize.Width / 2;  // 50% of window width
            int buttonHeight = Math.Max((int)(50 * this.ClientSize.Width / 800f), this.playGameButton.PreferredSize.Height); // Adjust button height based on window width, no lower than AutoSize allows
            this.playGameButton.Size = new Size(buttonWidth, buttonHeight);

            // Center the button horizontally in the form
            int buttonX = this.ClientSize.Width / 4; // Center the button horizontally
            int buttonY = backgroundHeight + 20; // Place the button below the background image

            // Ensure the button stays within the form bounds
            if (buttonY > this.ClientSize.Height - this.playGameButton.Height)
            {
                buttonY = this.ClientSize.Height - this.playGameButton.Height;
            }
            this.playGameButton.Location = new Point(buttonX, buttonY - 30);
        }

        /// <summary>
        /// Setting ClientSize here raises Resize again. On that second pass the sizes already
        /// match, so the inequality check ends the cycle.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            if (this.WindowState == FormWindowState.Maximized)
            {
                // Set the client area size to fit the full screen while maintaining the aspect ratio
                int size = Math.Min(this.ClientSize.Width, this.ClientSize.Height);
                // The square takes the shorter side, e.g. 1920x1040 becomes 1040x1040.
                this.ClientSize = new Size(size, size);
                CenterForm();
                this.WindowState = FormWindowState.Normal; // Disallow maximized state
                // This last assignment decides the position, replacing the one CenterForm set just
                // above.
                this.Location = new Point(0, 0); // Position the window at the top-left corner
            }
            else
            {
                int newWidth = this.ClientSize.Width;
                int newHeight = (int)(newWidth / aspectRatio);

                if (newHeight != this.ClientSize.Height)
                {
                    this.ClientSize = new Size(newWidth, newHeight);
                }
            }
            
            base.OnResize(e);
            this.Invalidate(); // Redraw the background and button
        }

        /// <summary>
        /// Uses the primary screen's working area and the outer window size, so borders and title
        /// bar count in the centring.
        /// </summary>
        private void CenterForm()
        {
            // Calculate the center position on the screen
            int x = (Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2;
            int y = (Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2;
            this.Location = new Point(x, y);
        }

        /// <summary>
        /// Reshapes the client area when a drag ends by shrinking the longer side to match
        /// aspectRatio. With aspectRatio 1, a 400x300 client becomes 300x300, and 300x400 becomes
        /// 300x300.
        /// </summary>
        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);

            int newWidth = this.ClientSize.Width;
            int newHeight = this.ClientSize.Height;

            if (newWidth / aspectRatio != newHeight)
            {
                // Adjust the size according to the aspect ratio
                if (newWidth > newHeight * aspectRatio)
                {
                    newWidth = (int)(newHeight * aspectRatio);
                }
                else
                {
                    newHeight = (int)(newWidth / aspectRatio);
                }
                this.ClientSize = new Size(newWidth, newHeight);
            }

            this.Invalidate(); // Redraw the background and button
        }

        /// <summary>
        /// Places the button once before the first paint, passing the full client height as the
        /// background height. The clamp in CenterAndScaleButton then sets it to the bottom edge
        /// minus 30.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.Invalidate(); // Ensure the initial drawing

            this.aspectRatio = 1.0f;
            
            this.MinimumSize = new Size(300, 300);

            // Ensure the initial position and scaling
            int newWidth = this.ClientSize.Width;
            int newHeight = this.ClientSize.Height;
            CenterAndScaleButton(newWidth, newHeight);
        }

        /// <summary>
        /// A missing version.txt counts as version "0", so any server version other than "0" leads
        /// to a download. Versions are compared as exact strings after trimming, so any difference,
        /// not only a newer number, replaces the executable.
        /// </summary>
        private async void playGameButton_Click(object sender, EventArgs e)
        {
            // URLs for the files
            string newExeUrl = Properties.Settings.Default.PatcherBaseUrl + "game_client.exe";
            string versionUrl = Properties.Settings.Default.PatcherBaseUrl + "version.json";

            // Local file paths
            string currentDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string newExePath = Path.Combine(currentDirectory, "raldeTia_com.exe");
            string localVersionPath = Path.Combine(currentDirectory, "version.txt");

            // Step 1: Download the full new executable
            Console.WriteLine("Downloading the new EXE...");
            // The sound keeps looping until this call, so it stops before the network wait starts.
            player.Stop();

            // Get the current version from the version.txt file
            string currentVersion = File.Exists(localVersionPath) ? File.ReadAllText(localVersionPath).Trim() : "0";
            Console.WriteLine(currentVersion);
            string serverVersion;
            try
            {
                serverVersion = await GetFileContentAsync(versionUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error checking the version: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            serverVersion = serverVersion.Trim();
            Console.WriteLine(serverVersion);
            // The query string makes the download URL differ for each server version.
            newExeUrl = newExeUrl + "?v=" + serverVersion;
            if (currentVersion == serverVersion && File.Exists(newExePath))
            {
                System.Diagnostics.Process.Start(newExePath);
                Console.WriteLine("You already have the latest version.");
                Application.Exit();
                return;
            }

            // The download continues in the background, so the next line logs before the
            // executable has arrived or started.
            DownloadFileAsync(newExeUrl, newExePath, localVersionPath, serverVersion);

            Console.WriteLine("Launching the new EXE...");
        }

        // Get the content of a remote version file
        private async Task<string> GetFileContentAsync(string url)
        {
            // GetStringAsync throws on a failed request or a non-success status. The click handler
            // catches that and reports it in a message box.
            using (var client = new System.Net.Http.HttpClient())
            {
                return await client.GetStringAsync(url);
            }
        }

        // Download the new EXE file
        private static void DownloadFile(string url, string savePath)
        {
            using (var client = new WebClient())
            {
                // Blocks the calling thread until the file is fully written.
                client.DownloadFile(url, savePath);
            }
        }

        // Get the current version of the EXE or online version file
        private static string GetCurrentVersion()
        {
            // Using the Assembly version as an example
            var version = Assembly.GetEntryAssembly().GetName().Version;
            // Returns the entry assembly's version number as text, not the contents of
            // version.txt.
            return version.ToString();
        }

        private static string GetServerVersion(string versionUrl)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(versionUrl).Trim(); // Assuming the server returns the version directly
            }
        }

        // Compare versions (simplified comparison)
        private static bool IsNewVersionAvailable(string currentVersion, string serverVersion)
        {
            // Compares the strings as text, not as numbers, so the result follows character order.
            // "1.2" against "1.3" gives true.
            return string.Compare(currentVersion, serverVersion) < 0;
        }

        // Apply the patch (simplified, using external bspatch tool)
        private static void ApplyPatch(string oldExePath, string patchFilePath)
        {
            // Writes the patched output beside the original, e.g. game.exe becomes
            // game.exe.patched, and only replaces the original once that file exists.
            string newExePath = oldExePath + ".patched";

            // Use bspatch (requires the bspatch.exe running in your system path)
            var process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "bspatch";  // You might need the full path to bspatch.exe
            process.StartInfo.Arguments = $"\"{oldExePath}\" \"{patchFilePath}\" \"{newExePath}\"";
            process.Start();
            process.WaitForExit();

            // Replace the old EXE with the new patched one
            if (File.Exists(newExePath))
            {
                // Overwrites the original and then removes the temporary copy. If the tool
                // produced no output, both files are left untouched.
                File.Copy(newExePath, oldExePath, true);
                File.Delete(newExePath);
            }
        }
    }
}
