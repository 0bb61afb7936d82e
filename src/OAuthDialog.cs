/*
 * Opens the authorization URL in the default browser when the dialog appears, then polls
 * readStatus every 1.8 seconds on a background task until it reports "connected" (dialog closes
 * with OK), anything but "pending" (failure text shown), or the user cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace EppCsvConverter { internal sealed class WfirmaOAuthDialog : Form {
 private readonly Timer timer;
 public WfirmaOAuthDialog(Uri browser, Func<string> readStatus){ Text="Połącz z wFirma"; StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(480,136); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; timer=new Timer{Interval=1800};
   var status=new Label{Location=new Point(20,20),Size=new Size(440,58),Text="Zaloguj się do wFirma w przeglądarce i potwierdź zgodę. Aplikacja czeka na wynik."};
   var cancel=new Button{Text="Anuluj",DialogResult=DialogResult.Cancel,Location=new Point(350,91),Size=new Size(106,29)}; Controls.AddRange(new Control[]{status,cancel}); CancelButton=cancel;
   Shown+=delegate{ try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(browser.AbsoluteUri){UseShellExecute=true}); timer.Start(); } catch { status.Text="Nie udało się uruchomić przeglądarki."; } };
   // The timer is stopped before each poll so slow polls never overlap, and only a "pending"
   // result restarts it. The visibility check after the await drops results that arrive after the
   // dialog was cancelled.
   timer.Tick+=async delegate { timer.Stop(); try { var state=await System.Threading.Tasks.Task.Factory.StartNew(readStatus); if(IsDisposed || !Visible) return; if(state=="connected")DialogResult=DialogResult.OK; else if(state=="pending") timer.Start(); else status.Text="Autoryzacja wFirma nie powiodła się. Sprawdź komunikat w przeglądarce."; } catch(Exception x){ if(!IsDisposed && Visible) status.Text=x.Message; } };
   FormClosed+=delegate { timer.Dispose(); };
 }
}}
