using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using LansaTia;
using LorroRix.Properties;

namespace LorroRix
{
    public class AboutWindow : Form
    {
        private Button logsButton;
        private Button closeButton;
        private Label headerLabel;
        private Label versionLabel;
        private Label copyrightLabel;
        private LinkLabel urlLabel;
        private PictureBox logoBox;
        /// <summary>
        /// Read once, at the start of the constructor, before any control is created. Every
        /// position and size below depends on it. The font point sizes are passed as plain numbers
        /// and are not scaled.
        /// </summary>
        private float scaleFactor;

        public AboutWindow()
        {
            scaleFactor = Util.GetScaleFactor(this);
            String[] version = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');

            Font defFont = SystemFonts.DefaultFont;

            headerLabel = new Label();
            headerLabel.Text = "Talrira Outlook Integration";
            headerLabel.Top = Util.Scale(20, scaleFactor);
            headerLabel.Left = Util.Scale(150, scaleFactor);
            headerLabel.Width = Util.Scale(400, scaleFactor);
            headerLabel.Height = Util.Scale(34, scaleFactor);
            headerLabel.Font = new Font(defFont.FontFamily, 18, FontStyle.Bold);

            versionLabel = new Label();
            versionLabel.Text = $"Version {version[0]}.{version[1]}.{version[2]}";
            versionLabel.Top = Util.Scale(50, scaleFactor);
            versionLabel.Left = Util.Scale(150, scaleFactor);
            versionLabel.Width = Util.Scale(200, scaleFactor);
            versionLabel.Height = Util.Scale(23, scaleFactor);
            versionLabel.Font = new Font(defFont.FontFamily, 13, FontStyle.Regular);
            versionLabel.ForeColor = Color.DimGray;

            copyrightLabel = new Label();
            copyrightLabel.Text = "2015-2026 © All Rights Reserved Talrira Srl";
            copyrightLabel.Top = Util.Scale(90, scaleFactor);
            copyrightLabel.Left = Util.Scale(150, scaleFactor);
            copyrightLabel.Width = Util.Scale(400, scaleFactor);
            copyrightLabel.Height = Util.Scale(23, scaleFactor);
            copyrightLabel.Font = new Font(defFont.FontFamily, 13);

            urlLabel = new LinkLabel();
            urlLabel.Text = "www.talrira.com";
            urlLabel.Top = Util.Scale(135, scaleFactor);
            urlLabel.Left = Util.Scale(26, scaleFactor);
            urlLabel.Width = Util.Scale(200, scaleFactor);
            urlLabel.Height = Util.Scale(20, scaleFactor);
            urlLabel.Font = new Font(defFont.FontFamily, 10.0f, FontStyle.Regular);
            urlLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(OnUrlClicked);

            logsButton = new Button();
            logsButton.Text = "Logs";
            logsButton.Left = Util.Scale(341, scaleFactor);
            logsButton.Top = Util.Scale(128, scaleFactor);
            logsButton.Width = Util.Scale(90, scaleFactor);
            logsButton.Height = Util.Scale(32, scaleFactor);
            logsButton.Click += new EventHandler(OnLogsClicked);

            closeButton = new Button();
            closeButton.Text = "Close";
            closeButton.Left = Util.Scale(450, scaleFactor);
            closeButton.Top = Util.Scale(128, scaleFactor);
            closeButton.Width = Util.Scale(90, scaleFactor);
            closeButton.Height = Util.Scale(32, scaleFactor);
            closeButton.Click += new EventHandler(OnCloseClicked);

            logoBox = new PictureBox();
            logoBox.Width = Util.Scale(100, scaleFactor);
            logoBox.Height = Util.Scale(100, scaleFactor);
            logoBox.SizeMode = PictureBoxSizeMode.StretchImage;
            logoBox.Top = Util.Scale(20, scaleFactor);
            logoBox.Left = Util.Scale(28, scaleFactor);
            // The image is resampled to exactly the box size first. StretchImage then has nothing
            // left to scale, and the logo is drawn by the high-quality path in ResizeImage.
            logoBox.Image = ResizeImage(Resources.talrira_oi_logo, Util.Scale(100, scaleFactor), Util.Scale(100, scaleFactor));

            Controls.Add(headerLabel);
            Controls.Add(versionLabel);
            Controls.Add(copyrightLabel);
            Controls.Add(urlLabel);
            Controls.Add(logsButton);
            Controls.Add(closeButton);
            Controls.Add(logoBox);

            // The outer form size is scaled too. FixedDialog with both the maximize and minimize
            // boxes off keeps the user from resizing, so the absolute layout stays valid.
            this.Width = Util.Scale(565, scaleFactor);
            this.Height = Util.Scale(218, scaleFactor);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Icon = Resources.talrira_oi;
            this.Text = "About";
        }

        /// <summary>
        /// Returns a new bitmap of the requested size that holds the source drawn with high-quality
        /// bicubic sampling; the caller owns it and disposes it. The source's DPI is copied so the
        /// result reports the same resolution.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy overwrites destination pixels instead of blending them with the empty
                // bitmap.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var wrapMode = new System.Drawing.Imaging.ImageAttributes())
                {
                    // Mirrored tiling gives the sampler real pixels beyond the source edges, which
                    // keeps a faint border from being blended into the outer rows and columns.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destImage;
        }

        protected void OnUrlClicked(Object sender, EventArgs e)
        {
            // Passing a web address to Process.Start hands it to the shell, which opens it in the
            // default browser.
            System.Diagnostics.Process.Start("https://www.talrira.com");
        }

        protected void OnLogsClicked(Object sender, EventArgs e)
        {
            // Opens Explorer on the add-in's home folder. If that folder does not exist, the click
            // does nothing.
            string homePath = Util.GetHomePath();
            if(System.IO.Directory.Exists(homePath))
            {
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.Arguments = homePath;
                startInfo.FileName = "explorer.exe";
                System.Diagnostics.Process.Start(startInfo);
            }
        }

        protected void OnCloseClicked(Object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
