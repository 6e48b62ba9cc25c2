/*
 * Runs the notebook as a single-instance Windows Forms application with a NotebookWindow as its
 * main form; later launches raise that window instead of opening another.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualBasic.ApplicationServices;

namespace PriraRio.HaruNotebook;

internal sealed class NotebookApp : WindowsFormsApplicationBase
{
  [STAThread]
  private static void Main(string[] args)
  {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    new NotebookApp().Run(args);
  }

  private NotebookApp()
  {
    IsSingleInstance = true;
  }

  protected override void OnCreateMainForm()
  {
    MainForm = new NotebookWindow();
  }

  protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e)
  {
    base.OnStartupNextInstance(e);
    // A minimized window is restored before it is brought forward, while a maximized one keeps its
    // state.
    if (MainForm.WindowState == FormWindowState.Minimized) MainForm.WindowState = FormWindowState.Normal;
    e.BringToForeground = true;
  }
}
