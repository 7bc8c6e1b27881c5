/*
 * Runs a Windows Forms launcher window that drives an Engine through quick checks, full repairs
 * and game start, and shows progress on a painted banner. Main gives SelfUpdate.HandleHelper the
 * arguments first, then runs the Launcher form, and shows any escaping exception in a message box.
 * Worker-thread callbacks write the shared message and progress fields, and a 40 ms timer copies
 * them to the status label and repaints. Run allows one operation at a time through the busy flag,
 * disables the buttons while it works, and closes the form after a launch, an extra client or a
 * self-update has begun.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ClassicPatcher {
    internal static class Program {
        [STAThread]
        static void Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                // When HandleHelper returns true the process ends here and the form is never
                // shown.
                if (SelfUpdate.HandleHelper(args)) return;
                Application.Run(new Launcher());
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "CalriTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    internal sealed class Launcher : Form {
        static readonly Color Accent = Color.FromArgb(45, 183, 241);
        static readonly Color Ink = Color.FromArgb(7, 20, 46);
        static readonly Color Ice = Color.FromArgb(233, 246, 255);
        readonly string directory = AppDomain.CurrentDomain.BaseDirectory;
        readonly Engine engine;
        readonly Image art;
        readonly Icon launcherIcon;
        readonly Timer animation = new Timer();
        readonly Button start, check, repair, settings;
        readonly Label status;
        string message = "Preparing CalriTec";
        int progress, frame;
        bool busy, closeAfter;
        public Launcher() {
            Text = "CalriTec"; ClientSize = new Size(960,620); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Ink; ForeColor = Ice; Font = new Font("Segoe UI", 10F); DoubleBuffered = true;
            // The icon resource is required: a missing stream throws, and Main reports the error.
            // The clone outlives the using block, so the form and the settings dialog can keep
            // using it until Dispose releases it.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Flyff.ico")) {
                if (s == null) throw new InvalidDataException("Flyff icon is missing.");
                using (Icon icon = new Icon(s)) Icon = launcherIcon = (Icon)icon.Clone();
            }
            // The background art is optional: a missing resource leaves art null and OnPaint skips
            // it. Copying into a new Bitmap lets the stream close, because an Image.FromStream
            // image needs its stream to stay open.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("madrigal-sky.png"))
            using (Image source = stream != null ? Image.FromStream(stream) : null) if (source != null) art = new Bitmap(source);
            engine = new Engine(directory, GeneratedConfig.Key(), new HttpTransport(GeneratedConfig.Endpoint), () => Engine.GameRunning(directory));
            // This callback can run on the Task.Run worker thread, so it only sets fields, and the
            // timer moves them to controls on the UI thread.
            engine.Progress = (text, percent) => { message = text; progress = percent; };
            Button website = ButtonAt("WEBSITE", 44, 524, 125, false);
            website.Click += (sender,e) => { try { Process.Start(new ProcessStartInfo(GeneratedConfig.Website) { UseShellExecute = true }); } catch(Exception ex) {message = ex.Message;} };
            settings = ButtonAt("SETTINGS", 182, 524, 125, false);
            // Settings are read before and after the dialog. Any difference clears the engine's
            // ready state and disables Start, so a new check must pass before launching.
            settings.Click += (sender,e) => { string original = DisplaySettings.Read(directory); using (SettingsDialog dialog = new SettingsDialog(directory)) { dialog.Icon = launcherIcon; dialog.ShowDialog(this); } if (DisplaySettings.Read(directory) != original) { engine.InvalidateReady("Settings changed. Click Check Updates before starting."); message = engine.StartBlockedReason; progress = 0; start.Enabled = false; } };
            check = ButtonAt("QUICK CHECK", 320, 524, 160, false);
            check.Click += async delegate { await Run(false); };
            repair = ButtonAt("REPAIR / FULL CHECK", 493, 524, 190, false);
            repair.Click += async delegate { await Run(false, false, true); };
            start = ButtonAt("START GAME", 700, 524, 216, true); start.Enabled = false;
            start.Click += async delegate { await Run(true); };
            status = new Label { Left = 52, Top = 410, Width = 850, Height = 28, BackColor = Ink, ForeColor = Ice, AutoEllipsis = true };
            Controls.Add(status);
            animation.Interval = 40;
            // While busy is true, Run owns the button states. Otherwise each tick syncs Start with
            // engine.Ready, and if readiness was lost it shows the engine's reason and empties the
            // bar.
            animation.Tick += (sender,e) => {
                frame++;
                if (!busy) {
                    bool ready = engine.Ready;
                    if (start.Enabled && !ready) { message = engine.StartBlockedReason; progress = 0; }
                    start.Enabled = ready;
                }
                status.Text = message;
                Invalidate();
            };
            animation.Start();
            // The first run after the window appears passes startup true, which lets a self-update
            // or an extra client take precedence over the normal check.
            Shown += async delegate { await Run(false, true); };
            // Closing during work is refused for now: cancellation is requested, and closeAfter
            // makes Run's finally block call Close once the worker returns.
            FormClosing += (sender,e) => { if (busy) { engine.CancelRequested = true; closeAfter = true; e.Cancel = true; message = "Finishing safely before closing…"; } };
        }
        Button ButtonAt(string caption,int x,int y,int width,bool primary) {
            Button button = new Button { Text = caption, Left = x, Top = y, Width = width, Height = 52, FlatStyle = FlatStyle.Flat, BackColor = primary ? Accent : Color.FromArgb(16,43,77), ForeColor = primary ? Ink : Accent, Cursor = Cursors.Hand, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            button.FlatAppearance.BorderSize = 0; button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(111, 219, 255) : Color.FromArgb(24, 67, 111);
            // Disabled buttons get fixed grey colours and the default cursor, and enabling them
            // again restores the primary or secondary scheme.
            button.EnabledChanged += delegate { button.BackColor = button.Enabled ? (primary ? Accent : Color.FromArgb(16,43,77)) : Color.FromArgb(35,49,70); button.ForeColor = button.Enabled ? (primary ? Ink : Accent) : Color.FromArgb(136,157,182); button.Cursor = button.Enabled ? Cursors.Hand : Cursors.Default; };
            Controls.Add(button); return button;
        }
        /// <summary>
        /// Returns at once if another run is active. With launch true it starts the game; otherwise
        /// it updates, and fullCheck selects the repair path.
        /// </summary>
        async Task Run(bool launch, bool startup = false, bool fullCheck = false) {
            if (busy) return;
            busy = true; engine.CancelRequested = false; start.Enabled = check.Enabled = repair.Enabled = settings.Enabled = false;
            // A launch starts the bar at 98, because launching follows a check that already
            // passed.
            message = startup ? "Preparing game window" : launch ? "Starting game" : "Checking latest release"; progress = launch ? 98 : 0; status.Text = message; Invalidate();
            bool openedAdditional = false, selfUpdating = false;
            try {
                await Task.Run(delegate {
                    // Order matters at startup: a self-update wins, then an extra client, and only
                    // then the normal update or start.
                    if (startup && SelfUpdate.TryBegin(directory, (text,percent)=>{message=text;progress=percent;}, () => engine.CancelRequested)) { selfUpdating = true; return; }
                    if (startup && engine.TryStartAdditional(executable => LaunchGate.StartVerified(executable, directory, () => engine.CancelRequested))) { openedAdditional = true; return; }
                    if (launch) engine.Start(executable => { DisplaySettings.EnsureDefault(directory); if (engine.LaunchGateRequired) LaunchGate.StartVerified(executable, directory, () => engine.CancelRequested); else Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = directory, UseShellExecute = false }); });
                    else engine.Update(fullCheck);
                });
                // busy is cleared before Close so the FormClosing handler does not cancel the
                // close.
                if (launch || openedAdditional || selfUpdating) { busy = false; Close(); return; }
                // If any step throws, the catch shows its message, clears readiness and disables
                // Start, and finally re-enables the other buttons.
                start.Enabled = engine.Ready;
            } catch (Exception ex) { message = ex.Message; engine.InvalidateReady(message); progress = 0; start.Enabled = false; } finally { busy = false; check.Enabled = repair.Enabled = settings.Enabled = true; if (closeAfter) Close(); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            if (art != null) g.DrawImage(art, new Rectangle(0,0,960,400));
            using (LinearGradientBrush veil = new LinearGradientBrush(new Rectangle(0,0,960,410), Color.FromArgb(45,7,20,46), Ink, 90)) g.FillRectangle(veil,0,0,960,410);
            using (LinearGradientBrush side = new LinearGradientBrush(new Rectangle(0,0,670,400), Color.FromArgb(230,7,20,46), Color.FromArgb(0,7,20,46), 0F)) g.FillRectangle(side,0,0,670,400);
            Draw(g,"CALRITEC",44,25,29,Accent,FontStyle.Bold);
            Draw(g,"A NEW CHAPTER IN MADRIGAL",46,100,10,Accent,FontStyle.Bold);
            Draw(g,"การผจญภัยครั้งใหม่\nของคุณเริ่มต้นที่นี่",43,137,32,Ice,FontStyle.Regular,"Leelawadee UI");
            Draw(g,"A familiar world. A fresh beginning.",47,278,13,Ice,FontStyle.Regular);
            Draw(g,"โลกใบเดิม ความรู้สึกครั้งใหม่",47,309,12,Accent,FontStyle.Regular,"Leelawadee UI");
            // Draws 21 drifting dots around the centre (480,175), within ±360 px horizontally and
            // ±150 px vertically, with alpha between 50 and 190. For example, at frame 0 and i 0
            // the phase is 0, so the dot sits at (480,175) with alpha 120.
            for(int i=0;i<21;i++){double phase=frame*.018+i*1.79;float px=(float)(480+Math.Sin(phase*.61+i)*360);float py=(float)(175+Math.Sin(phase+i*.37)*150);using(SolidBrush star=new SolidBrush(Color.FromArgb(50+(int)(70*(1+Math.Sin(phase))),45,183,241))) g.FillEllipse(star,px,py,3,3);}
            using(SolidBrush track=new SolidBrush(Color.FromArgb(24,50,83))) g.FillRectangle(track,52,451,848,7);
            // progress is clamped to 0–100 before scaling, so progress 45 fills 848*45/100 = 381.6
            // px of the track.
            using(SolidBrush bar=new SolidBrush(Accent)) g.FillRectangle(bar,52,451,848*Math.Max(0,Math.Min(100,progress))/100F,7);
            Draw(g,progress+"%",855,474,10,Accent,FontStyle.Regular);Draw(g,"MOTION • VERIFIED RELEASES",52,474,9,Color.FromArgb(147,177,206),FontStyle.Regular);
            Draw(g,"Made for the journey",52,595,8,Color.FromArgb(113,147,180),FontStyle.Regular);
        }
        /// <summary>
        /// A new font and brush are created and disposed on every call, so no GDI objects are held
        /// between paints.
        /// </summary>
        static void Draw(Graphics g,string text,float x,float y,float size,Color color,FontStyle style=FontStyle.Regular,string family="Segoe UI"){using(Font font=new Font(family,size,style)) using(SolidBrush brush=new SolidBrush(color)) g.DrawString(text,font,brush,x,y);}
        protected override void Dispose(bool disposing){if(disposing){animation.Dispose();engine.Dispose();if(art!=null)art.Dispose();if(launcherIcon!=null)launcherIcon.Dispose();}base.Dispose(disposing);}
    }
}
