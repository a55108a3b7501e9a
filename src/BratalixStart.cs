/*
 * Shows a borderless, always-on-top welcome guide whose title and description text fade in and out
 * on a timer, one page per step. The tick handler moves the shared RGB fields toward a light
 * colour, stops the timer, and waits. A click on Start, or the public ButtonClicked or KeyAdded
 * calls, restarts the timer in the fade-out direction. When a fade-out completes, NextStep
 * advances currentStep, notifies the main form through WelcomeSteps, swaps in the new page's text
 * and description font, and resumes the timer at 400 ms. Finishing on the Done page or skipping
 * saves FirstLaunch as false and closes the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using GarteNix.Properties;

namespace GarteNix;

#nullable disable
public class BratalixStart : Form {
  /// <summary>
  /// Only the first family is read, for the title, Start and Skip labels once the form is shown, so
  /// the collection must hold at least one family.
  /// </summary>
  private readonly PrivateFontCollection PFC_CA;
  /// <summary>
  /// Only the first family is read, for every description font built by SetFont.
  /// </summary>
  private readonly PrivateFontCollection PFC_QD;
  /// <summary>
  /// Starts at 0 and is incremented before use, so the pages run from 1 to 14.
  /// </summary>
  private int currentStep;
  private BratalixMain mainForm;
  private IContainer components = null;
  private Label LabelStart;
  /// <summary>
  /// Fade direction: true brightens the text toward light, false darkens it back toward the form's
  /// background.
  /// </summary>
  private bool fadeToVisible = true;
  private PictureBox pictureBoxLogo;
  private Label LabelText;
  private System.Windows.Forms.Timer timerFadeText;
  /// <summary>
  /// The starting values 29, 52, 97 equal the form's BackColor, so the welcome text starts
  /// invisible and fades in on the first ticks.
  /// </summary>
  private int logoFade_R = 29;
  private int logoFade_G = 52;
  private int logoFade_B = 97;
  private Label LabelSkip;
  private Label LabelDescription;
  private Label LabelVisit;

  public BratalixStart(
    BratalixMain mainState,
    PrivateFontCollection PFC_CA,
    PrivateFontCollection PFC_QD)
  {
    // The main form is notified of every page change and loses TopMost when this form closes.
    this.mainForm = mainState;
    this.PFC_CA = PFC_CA;
    this.PFC_QD = PFC_QD;
    this.InitializeComponent();
  }

  private void BratalixStart_Load(object sender, EventArgs e)
  {
  }

  private void BratalixStart_Shown(object sender, EventArgs e)
  {
    // This replaces the designer's Segoe UI fonts with the private font only after the form
    // appears.
    this.LabelText.Font = new Font(this.PFC_CA.Families[0], 15.5f, FontStyle.Bold);
    this.LabelStart.Font = new Font(this.PFC_CA.Families[0], 16.2f, FontStyle.Regular);
    this.LabelSkip.Font = new Font(this.PFC_CA.Families[0], 10f, FontStyle.Regular);
  }

  /// <summary>
  /// Each tick moves the colour one step and paints both labels. From the start values, fading in
  /// takes 21 ticks: R 29 to 239, G 52 to 241, B 97 to 244. The first fade-out ends at 39, 61, 104
  /// after 20 ticks, and every later fade then takes 20 ticks each way.
  /// </summary>
  private void timerFadeText_Tick(object sender, EventArgs e)
  {
    // This restores the fast rate after the 400 ms pause set when a page changes, and also after
    // the designer's initial 30 ms.
    this.timerFadeText.Interval = 35;
    if (this.fadeToVisible)
    {
      // Each channel is tested before it is increased, so it can overshoot its threshold once, for
      // example R 229 becomes 239.
      if (this.logoFade_R <= 234)
        this.logoFade_R += 10;
      if (this.logoFade_G <= 240)
        this.logoFade_G += 9;
      if (this.logoFade_B <= 237)
        this.logoFade_B += 7;
      // The timer stops once all three channels reach their thresholds. The flag has already
      // flipped, so the next restart fades out.
      if (this.logoFade_R >= 234 && this.logoFade_G >= 240 && this.logoFade_B >= 237)
      {
        this.fadeToVisible = false;
        this.LabelText.ForeColor = Color.FromArgb(245, 250, 245);
        this.LabelDescription.ForeColor = Color.FromArgb(245, 250, 245);
        this.timerFadeText.Stop();
      }
    }
    else if (!this.fadeToVisible)
    {
      if (this.logoFade_R >= 40)
        this.logoFade_R -= 10;
      if (this.logoFade_G >= 62)
        this.logoFade_G -= 9;
      if (this.logoFade_B >= 105)
        this.logoFade_B -= 7;
      // On the Done page the form's opacity drops to zero on the first fade-out tick, because
      // Opacity is clamped to the 0 to 1 range.
      if (this.LabelStart.Text == "Done")
        this.Opacity -= 6.0;
      // At the end of a fade-out the labels are set to the background colour and the method
      // returns, so the paint line below cannot overwrite that colour.
      if (this.logoFade_R <= 40 && this.logoFade_G <= 62 && this.logoFade_B <= 105)
      {
        this.fadeToVisible = true;
        this.LabelText.ForeColor = Color.FromArgb(29, 52, 97);
        this.LabelDescription.ForeColor = Color.FromArgb(29, 52, 97);
        this.NextStep();
        // After a 400 ms blank pause, the next tick resets the interval to 35 and fades the new
        // page in, because fadeToVisible is true again.
        this.timerFadeText.Interval = 400;
        return;
      }
    }
    // This is reached after every fade-in tick, including the one that stops the timer, so the
    // text ends on the accumulated RGB value.
    this.LabelText.ForeColor = Color.FromArgb(this.logoFade_R, this.logoFade_G, this.logoFade_B);
    this.LabelDescription.ForeColor = Color.FromArgb(this.logoFade_R, this.logoFade_G, this.logoFade_B);
  }

  /// <summary>
  /// Stop followed by Start restarts the interval countdown. A click during a fade-in reverses it
  /// from the current colour.
  /// </summary>
  private void LabelStart_Click(object sender, EventArgs e)
  {
    this.fadeToVisible = false;
    this.timerFadeText.Stop();
    this.timerFadeText.Start();
  }

  public void ButtonClicked()
  {
    this.fadeToVisible = false;
    this.timerFadeText.Stop();
    this.timerFadeText.Start();
  }

  /// <summary>
  /// The Start label is shown again and the Visit label hidden before advancing, which undoes the
  /// layout of page 11.
  /// </summary>
  public void KeyAdded()
  {
    this.LabelStart.Visible = true;
    this.LabelVisit.Visible = false;
    this.fadeToVisible = false;
    this.timerFadeText.Stop();
    this.timerFadeText.Start();
  }

  /// <summary>
  /// This is called only from the tick handler when a fade-out completes, so the text changes while
  /// it matches the background.
  /// </summary>
  private void NextStep()
  {
    // Only page 14 sets the text to "Done", so the advance after the last page saves the setting
    // and closes the form.
    if (this.LabelStart.Text == "Done")
    {
      Settings.Default.FirstLaunch = false;
      Settings.Default.Save();
      this.Close();
    }
    ++this.currentStep;
    // The main form is given the new step number on every advance.
    this.mainForm.WelcomeSteps(this.currentStep);
    switch (this.currentStep)
    {
      case 1:
        this.LabelStart.Text = "Next";
        // The logo shrinks to 50 px here and the title moves directly beneath it for all later
        // pages.
        this.pictureBoxLogo.Height = 50;
        this.LabelText.Location = new Point(this.LabelText.Location.X, this.pictureBoxLogo.Bottom);
        this.LabelText.Text = "Statistics";
        this.LabelDescription.Text = "Discover insightful statistics about your total scans and keep track of the total number of detections on your system.";
        this.LabelDescription.Visible = true;
        this.SetFont(15);
        break;
      case 2:
        this.LabelText.Text = "Process Monitor";
        this.LabelDescription.Text = "Actively monitors processes on your computer in real-time. Each process initially appears as 'new'. You can manually review and flag each process as trusted using the 'review' button. If you trust all currently active processes, you can easily flag them all as trusted with a single click of the 'trust all' button. Once reviewed, you can now easily identify malicious or new processes in only a quick glance.";
        this.SetFont(10);
        break;
      case 3:
        this.LabelText.Text = "Recommended Scan";
        this.LabelDescription.Text = "With this most extensive scanning option, Bratalix scans the most probable locations where potential threats may conceal themselves. The scan encompasses all startup files located within Windows startup folders, Windows Registry, and Windows Task Scheduler. Additionally, Bratalix conducts a scan of all the currently running processes on your system, providing a fair assessement of potential security risks on your computer.";
        this.SetFont(10);
        break;
      case 4:
        this.LabelText.Text = "Processes Only";
        this.LabelDescription.Text = "With this scanning option, Bratalix scans all of the currently active processes on your computer, delivering a live measurement of potential security risks on your computer.";
        this.SetFont(15);
        break;
      case 5:
        this.LabelText.Text = "Custom Scan";
        this.LabelDescription.Text = "With this scanning option, Bratalix can scan any custom file(s) that you choose. Additionally, files that you scan directly from Explorer will appear here.";
        // Pages without a SetFont call keep the previous description size; here that is 15 from
        // page 4.
        break;
      case 6:
        this.LabelText.Text = "Right Click Menu";
        this.LabelDescription.Text = "When this setting is enabled, you have the ability to right-click on any file in Windows Explorer and select \"Scan with Bratalix\" to initiate a scan of the file. Click to toggle.";
        break;
      case 7:
        this.LabelText.Text = "Eminent Selection";
        this.LabelDescription.Text = "When this setting is enabled, Bratalix will exclusively scan your files with a reputable well-known set of anti-malware engines, significantly reducing the occurence of false positives in your scan results. Click to toggle.";
        this.SetFont(14);
        break;
      case 8:
        this.LabelText.Text = "Regular Scans";
        this.LabelDescription.Text = "When this setting is enabled, Bratalix initiates in the background when you start your computer. A recommended scan will be executed automatically every week in the background, and will promptly alert you if any file is deemed malicious. Click to toggle.";
        this.SetFont(12);
        break;
      case 9:
        this.LabelText.Text = "Fetch Old Reports";
        this.LabelDescription.Text = "When this setting is enabled, Bratalix utilizes existing reports for file evaluation, resulting in quick and efficient scans. Conversely if you toggle this setting, Bratalix will re-scan every file, which could lead to more accurate results, albeit with considerably longer scanning times. Click to toggle.";
        break;
      // With Start and Skip both hidden, this page can only move on through ButtonClicked or
      // KeyAdded.
      case 10:
        this.LabelText.Text = "API-Key";
        this.LabelDescription.Text = "An API-key is REQUIRED to scan with Bratalix. Start the configuration by clicking on the 'configure API' button in the main window.";
        this.LabelSkip.Visible = false;
        this.LabelStart.Visible = false;
        this.SetFont(15);
        break;
      // Start stays hidden while Visit is shown. LabelVisit_Click or KeyAdded brings Start back.
      case 11:
        this.LabelText.Text = "API-Key";
        this.LabelDescription.Text = "The API-key can be obtained for free after creating an account on VirusTotal.com. Click the button below to get started. Once you have completed online registration, locate your API key within your new profile under 'API Key'. Copy your key, then right-click within the empty list area to add your key to Bratalix.";
        this.LabelStart.Visible = false;
        this.LabelVisit.Visible = true;
        this.SetFont(12);
        break;
      // Skip becomes visible again after being hidden on page 10.
      case 12:
        this.LabelText.Text = "Guide";
        this.LabelDescription.Text = "Click the guide button to show this guide at any time.";
        this.LabelSkip.Visible = true;
        this.SetFont(15);
        break;
      case 13:
        this.LabelText.Text = "View Files";
        this.LabelDescription.Text = "Clicking the 'view files' button in Bratalix's settings menu allows you to display files you flagged as trusted, which will be categorized as such in the Process Monitor. You can also manually add or remove files in this section. Moreover, under 'history' you can find a list of all previously scanned files and their respective reports.";
        this.SetFont(12);
        break;
      case 14:
        this.LabelStart.Text = "Done";
        this.LabelText.Text = "You are all set.";
        this.LabelDescription.Text = "Kindly be aware that Bratalix does not require administrator privileges. Nevertheless, running Bratalix as an administrator is strongly recommended, as it grants Bratalix access to a much bigger range of files, enabling more comprehensive detections of potential threats.";
        this.LabelSkip.Visible = false;
        break;
    }
  }

  private void LabelSkip_Click(object sender, EventArgs e)
  {
    // The label's text is "Skip" from the designer, so this comparison ignores case.
    if (this.LabelSkip.Text.ToLower() != "skip")
      return;
    // The confirmation is asked only on first launch. Answering No leaves the guide open on the
    // current page.
    if (Settings.Default.FirstLaunch && MessageBox.Show("If you haven't added an API key yet, you won't be able to scan with Bratalix. However, you can always revisit this guide screen from Settings. Are you sure you want to skip the guide for now?", "Bratalix Guide", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
      return;
    // Step 0 is sent to the main form when the guide is skipped.
    this.mainForm.WelcomeSteps(0);
    Settings.Default.FirstLaunch = false;
    Settings.Default.Save();
    this.Close();
  }

  private void LabelVisit_Click(object sender, EventArgs e)
  {
    // The site is opened by passing it to explorer.exe as an argument.
    Process.Start("explorer.exe", "https://virustotal.com");
    this.LabelDescription.Text = "Once you have completed online registration, locate your API key within your new profile under 'API Key'. Copy your key, then right-click within the empty list area to add your key to Bratalix.";
    this.SetFont(15);
    // During the first launch Start stays hidden, so the guide waits for KeyAdded before it can
    // advance.
    if (Settings.Default.FirstLaunch)
      return;
    this.LabelStart.Visible = true;
    this.LabelVisit.Visible = false;
  }

  private void SetFont(int newFontSize)
  {
    // The old font is disposed; the new font always comes from PFC_QD's first family.
    Font font = this.LabelDescription.Font;
    if (font != null)
      font.Dispose();
    this.LabelDescription.Font = new Font(this.PFC_QD.Families[0], newFontSize, FontStyle.Regular);
  }

  /// <summary>
  /// This runs on every close path, whether through Done, Skip or otherwise.
  /// </summary>
  private void BratalixStart_FormClosing(object sender, FormClosingEventArgs e)
  {
    this.mainForm.TopMost = false;
  }

  protected override void Dispose(bool disposing)
  {
    // components owns timerFadeText, so disposing it also disposes the timer.
    if (disposing && this.components != null)
      this.components.Dispose();
    base.Dispose(disposing);
  }

  private void InitializeComponent()
  {
    this.components = new Container();
    ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof (BratalixStart));
    this.LabelStart = new Label();
    this.pictureBoxLogo = new PictureBox();
    this.LabelText = new Label();
    this.timerFadeText = new System.Windows.Forms.Timer(this.components);
    this.LabelSkip = new Label();
    this.LabelDescription = new Label();
    this.LabelVisit = new Label();
    ((ISupportInitialize) this.pictureBoxLogo).BeginInit();
    this.SuspendLayout();
    this.LabelStart.Font = new Font("Segoe UI", 16.2f, FontStyle.Regular, GraphicsUnit.Point);
    this.LabelStart.ForeColor = Color.FromArgb(170, 220, 230);
    this.LabelStart.Location = new Point(161, 300);
    this.LabelStart.Name = "LabelStart";
    this.LabelStart.Size = new Size(87, 30);
    this.LabelStart.TabIndex = 2;
    this.LabelStart.Text = "Start";
    this.LabelStart.TextAlign = ContentAlignment.TopCenter;
    this.LabelStart.Click += new EventHandler(this.LabelStart_Click);
    this.pictureBoxLogo.Image = Resources.Bratalix_Logo;
    this.pictureBoxLogo.Location = new Point(0, 32);
    this.pictureBoxLogo.Name = "pictureBoxLogo";
    this.pictureBoxLogo.Size = new Size(409, 120);
    this.pictureBoxLogo.SizeMode = PictureBoxSizeMode.Zoom;
    this.pictureBoxLogo.TabIndex = 4;
    this.pictureBoxLogo.TabStop = false;
    this.LabelText.Font = new Font("Segoe UI Semibold", 16.2f, FontStyle.Bold, GraphicsUnit.Point);
    this.LabelText.ForeColor = Color.FromArgb(40, 62, 105);
    this.LabelText.Location = new Point(0, 162);
    this.LabelText.Name = "LabelText";
    this.LabelText.Size = new Size(409, 66);
    this.LabelText.TabIndex = 5;
    this.LabelText.Text = "Welcome to\r\nBratalix";
    this.LabelText.TextAlign = ContentAlignment.TopCenter;
    this.timerFadeText.Enabled = true;
    this.timerFadeText.Interval = 30;
    this.timerFadeText.Tick += new EventHandler(this.timerFadeText_Tick);
    this.LabelSkip.Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
    this.LabelSkip.ForeColor = Color.FromArgb(59, 82, 137);
    this.LabelSkip.Location = new Point(161, 330);
    this.LabelSkip.Name = "LabelSkip";
    this.LabelSkip.Size = new Size(87, 25);
    this.LabelSkip.TabIndex = 7;
    this.LabelSkip.Text = "Skip";
    this.LabelSkip.TextAlign = ContentAlignment.TopCenter;
    this.LabelSkip.Click += new EventHandler(this.LabelSkip_Click);
    this.LabelDescription.Font = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point);
    this.LabelDescription.ForeColor = Color.FromArgb(245, 250, 245);
    this.LabelDescription.Location = new Point(12, 115);
    this.LabelDescription.Name = "LabelDescription";
    this.LabelDescription.Size = new Size(385, 185);
    this.LabelDescription.TabIndex = 6;
    this.LabelDescription.TextAlign = ContentAlignment.MiddleCenter;
    this.LabelDescription.Visible = false;
    this.LabelVisit.Font = new Font("Segoe UI", 16.2f, FontStyle.Regular, GraphicsUnit.Point);
    this.LabelVisit.ForeColor = Color.FromArgb(170, 220, 230);
    this.LabelVisit.Location = new Point(81, 300);
    this.LabelVisit.Name = "LabelVisit";
    this.LabelVisit.Size = new Size(250, 30);
    this.LabelVisit.TabIndex = 8;
    this.LabelVisit.Text = "Visit VirusTotal.com";
    this.LabelVisit.TextAlign = ContentAlignment.TopCenter;
    this.LabelVisit.Visible = false;
    this.LabelVisit.Click += new EventHandler(this.LabelVisit_Click);
    this.AutoScaleDimensions = new SizeF(7f, 15f);
    this.AutoScaleMode = AutoScaleMode.Font;
    this.BackColor = Color.FromArgb(29, 52, 97);
    this.ClientSize = new Size(409, 367);
    this.Controls.Add(this.LabelDescription);
    this.Controls.Add(this.LabelSkip);
    this.Controls.Add(this.LabelText);
    this.Controls.Add(this.pictureBoxLogo);
    this.Controls.Add(this.LabelStart);
    this.Controls.Add(this.LabelVisit);
    this.FormBorderStyle = FormBorderStyle.None;
    this.Icon = (Icon) componentResourceManager.GetObject("$this.Icon");
    this.MaximizeBox = false;
    this.MinimizeBox = false;
    this.Name = nameof (BratalixStart);
    this.Text = "Welcome to Bratalix";
    this.TopMost = true;
    this.FormClosing += new FormClosingEventHandler(this.BratalixStart_FormClosing);
    this.Load += new EventHandler(this.BratalixStart_Load);
    this.Shown += new EventHandler(this.BratalixStart_Shown);
    ((ISupportInitialize) this.pictureBoxLogo).EndInit();
    this.ResumeLayout(false);
  }
}
