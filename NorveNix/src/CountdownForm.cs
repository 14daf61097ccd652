using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorveNix
{
    public class CountdownForm : Form
    {
        private Timer progressTimer;
        private MainForm mainFormInstance;
        private CustomPanel mainPanel;
        private Panel titleBar;
        private Label titleLabel;
        private Label messageLabel;
        private ProgressBar loadingBar;
        private int progressValue = 0;

        public CountdownForm(MainForm mainForm)
        {
            this.mainFormInstance = mainForm;
            this.DoubleBuffered = true;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Size = new Size(450, 180);
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(30, 32, 37);
            this.Padding = new Padding(2);
            this.TopMost = true;
            this.ShowInTaskbar = false;

            mainPanel = new CustomPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(41, 43, 47),
                CornerRadius = 12,
                Padding = new Padding(20)
            };

            titleBar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = Color.FromArgb(41, 43, 47)
            };

            titleLabel = new Label
            {
                Text = "در حال بازگردانی تنظیمات...",
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(220, 221, 222),
                Location = new Point(0, 10),
                AutoSize = true,
                RightToLeft = RightToLeft.Yes
            };

            messageLabel = new Label
            {
                Text = "برنامه در حال بازگردانی تنظیمات شما به حالت قبل می‌باشد.\nلطفاً منتظر باشید، برنامه بصورت خودکار بسته می‌شود.",
                Font = new Font("Segoe UI", 9.5f),
                ForeColor = Color.FromArgb(148, 150, 152),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0),
                RightToLeft = RightToLeft.Yes
            };

            loadingBar = new ProgressBar
            {
                Dock = DockStyle.Bottom,
                Height = 15,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = ProgressBarStyle.Continuous
            };

            progressTimer = new Timer
            {
                Interval = 50
            };
            progressTimer.Tick += ProgressTimer_Tick;

            titleBar.Controls.Add(titleLabel);
            mainPanel.Controls.Add(messageLabel);
            mainPanel.Controls.Add(loadingBar);
            mainPanel.Controls.Add(titleBar);

            this.Controls.Add(mainPanel);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen borderPen = new Pen(Color.FromArgb(0, 175, 255), 2))
            {
                e.Graphics.DrawRectangle(borderPen, 0, 0, this.ClientSize.Width - 1, this.ClientSize.Height - 1);
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                mainFormInstance.RevertCurrentlyAppliedOptimizations();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error reverting settings: {ex.Message}");
            }
            progressTimer.Start();
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            progressValue++;
            loadingBar.Value = Math.Min(progressValue, 100);

            if (progressValue >= 100)
            {
                progressTimer.Stop();
                System.Windows.Forms.Application.Exit();
            }
        }
    }
}
