/*
 * Shows a borderless, always-on-top scan-report pop-up in the bottom-right corner of the primary
 * screen, worded from BratalixMain.notifyText. The constructor keeps the main form and two font
 * collections, and Shown applies the fonts and picks the title. A timer holds the pop-up for 10
 * seconds, then fades it out and closes it, and any mouse movement over the form or its direct
 * children restarts that wait. Show hands control back to the main form before closing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Linq;

namespace GarteNix
{
    public partial class BratalixNotify : Form
    {
        private readonly PrivateFontCollection PFC_CA;
        private readonly PrivateFontCollection PFC_QD;
        private BratalixMain currentMain;

        public BratalixNotify(BratalixMain retrievedMain, PrivateFontCollection PFC_CA, PrivateFontCollection PFC_QD)
        {
            currentMain = retrievedMain;
            this.PFC_CA = PFC_CA;
            this.PFC_QD = PFC_QD;

            InitializeComponent();

            // Runs after InitializeComponent so Width and Height are the designed 467x185; with a
            // 1920x1040 working area the pop-up lands at (1453, 855).
            FormLocation();
        }

        private void BratalixNotify_Load(object sender, EventArgs e)
        {
            // Child controls cover most of the form and take the mouse moves themselves, so each
            // one gets the same reset as BratalixNotify_MouseMove. Only direct children are hooked,
            // not the labels inside panel1.
            foreach (Control control in Controls)
                control.MouseMove += (s, ev) =>
                {
                    // Restores full opacity even partway through a fade.
                    Opacity = 100;
                    TimerNotification.Stop();
                    // The interval is reset because a fade in progress has shortened it to 30 ms.
                    TimerNotification.Interval = 10000;
                    TimerNotification.Start();
                };
        }

        private void BratalixNotify_Shown(object sender, EventArgs e)
        {
            // Each collection must hold at least one family, or Families[0] throws here.
            labelBratalix.Font = new Font(PFC_CA.Families[0], 16.5f, FontStyle.Bold);
            labelTitle.Font = new Font(PFC_CA.Families[0], 15.5f);
            labelDescription.Font = new Font(PFC_QD.Families[0], 14f);
            labelShow.Font = new Font(PFC_CA.Families[0], 12.4f);
            labelSlash.Font = new Font(PFC_CA.Families[0], 12.4f);
            labelClose.Font = new Font(PFC_CA.Families[0], 12.4f);

            // Plural wording gives "Threats found", singular gives "Threat found", and any other
            // text falls through to the calm "No threats found" colour.
            if (BratalixMain.notifyText.Contains("are deemed malicious"))
            {
                labelTitle.Text = "Threats found";
                labelTitle.ForeColor = Color.FromArgb(230, 57, 70);
            }
            else if (BratalixMain.notifyText.Contains("is deemed malicious"))
            {
                labelTitle.Text = "Threat found";
                labelTitle.ForeColor = Color.FromArgb(230, 57, 70);
            }
            else
            {
                labelTitle.Text = "No threats found";
                labelTitle.ForeColor = Color.FromArgb(170, 220, 230);
            }

            labelDescription.Text = BratalixMain.notifyText;
        }

        private void FormLocation()
        {
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;

            int x = workingArea.Right - Width;
            int y = workingArea.Bottom - Height;

            Location = new Point(x, y);
        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {
            using (Pen linePen = new Pen(Color.FromArgb(245, 250, 245)))
            {
                int x1 = 17;
                // The rule spans from 17 px to 20 px short of the panel's right edge, so 17 to 444
                // on the 464 px panel.
                int x2 = panel1.Width - 20;

                e.Graphics.DrawLine(linePen, x1, 0, x2, 0);
            }
        }

        private void BratalixNotify_Paint(object sender, PaintEventArgs e)
        {
            // A 15 px pen is centred on x = 0, so only about half of it shows as a left accent
            // bar.
            using (Pen linePen = new Pen(Color.FromArgb(170, 220, 230), 15))
                e.Graphics.DrawLine(linePen, 0, 0, 0, Height);
        }

        private void labelClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void labelShow_Click(object sender, EventArgs e)
        {
            currentMain.ShowFormAndGoToScan();

            Close();
        }

        private void TimerNotification_Tick(object sender, EventArgs e)
        {
            // The first tick comes after the 10 s wait; from then on ticks every 30 ms lower
            // opacity by 0.01, so the fade lasts roughly 100 ticks, about 3 seconds.
            TimerNotification.Interval = 30;

            if (Opacity > 0)
                Opacity -= 0.01;
            else
                Close();
        }

        private void BratalixNotify_MouseMove(object sender, MouseEventArgs e)
        {
            Opacity = 100;
            TimerNotification.Stop();
            TimerNotification.Interval = 10000;
            TimerNotification.Start();
        }
    }
}
