/*
 * Installs the program for the current Windows user from files embedded in this executable. With
 * the single argument "--verificar", it only checks that each listed resource exists and is
 * non-empty, and exits with code 1 if one fails. Otherwise, once the user confirms, it copies the
 * resources to a per-user folder, adds Start menu and desktop shortcuts, and launches the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

static class Instalar {
  static readonly string Folder = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "PelvaFen Musica",
    "Aplicacion");
  static readonly string Executable = Path.Combine(Folder, "PelvaFen Musica.exe");
  /// <summary>
  /// Each name is both the manifest resource name and the file name written to Folder.
  /// </summary>
  static readonly string[] Files = {
    "PelvaFen Musica.exe",
    "Microsoft.Web.WebView2.Core.dll",
    "Microsoft.Web.WebView2.WinForms.dll",
    "WebView2Loader.dll",
    "NOTICE.txt",
    "LICENSE.txt"
  };

  [STAThread]
  static void Main(string[] args) {
    var assembly = Assembly.GetExecutingAssembly();
    if (args.Length == 1 && args[0] == "--verificar") {
      // Exit(1) stops the check at the first bad resource, and reaching return means exit code 0.
      foreach (var file in Files) using (var source = assembly.GetManifestResourceStream(file))
        if (source == null || source.Length == 0) Environment.Exit(1);
      return;
    }
    if (MessageBox.Show("¿Querés instalar PelvaFen Música para tu usuario de Windows?", "PelvaFen Música",
      MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
    try {
      Directory.CreateDirectory(Folder);
      foreach (var file in Files) using (var source = assembly.GetManifestResourceStream(file))
      using (var target = File.Create(Path.Combine(Folder, file))) source.CopyTo(target);
      Shortcut(Environment.SpecialFolder.Programs);
      Shortcut(Environment.SpecialFolder.DesktopDirectory);
      var start = new ProcessStartInfo(Executable);
      start.WorkingDirectory = Folder;
      Process.Start(start);
    } catch (Exception error) {
      MessageBox.Show("No se pudo completar la instalación. Cerrá PelvaFen Música si está abierta y volvé a intentar.\n\n" + error.Message,
        "PelvaFen Música", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }
  }

  static void Shortcut(Environment.SpecialFolder folder) {
    var path = Path.Combine(Environment.GetFolderPath(folder), "PelvaFen Música.lnk");
    var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
    var shellType = shell.GetType();
    var link = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
      new object[] { path });
    try {
      var linkType = link.GetType();
      linkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link,
        new object[] { Executable });
      linkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link,
        new object[] { Folder });
      // The shortcut reaches disk only on Save, and the finally releases both COM objects even if
      // a property set throws.
      linkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
    } finally {
      Marshal.FinalReleaseComObject(link);
      Marshal.FinalReleaseComObject(shell);
    }
  }
}
