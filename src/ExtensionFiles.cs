/*
 * Installs the package under root by extracting it to a uniquely named staging folder, requiring
 * manifest.json and manager.js in its extension subfolder, then having Publish move that subfolder
 * into place. The previous copy is kept as extension.previous until the move succeeds.
 */
using System;
using System.IO;
using System.IO.Compression;

internal static class ExtensionFiles {
  internal static string Install(string root, ZipArchive package) {
    Directory.CreateDirectory(root);
    string destination = Path.Combine(root, "extension");
    string backup = Path.Combine(root, "extension.previous");
    // Opening with FileShare.None makes a concurrent installer's open throw, so only one install
    // runs at a time.
    using (FileStream ownership = File.Open(Path.Combine(root, "setup.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
      if (Directory.Exists(backup)) {
        // A leftover backup means an earlier run stopped partway: if destination exists the backup
        // is stale; otherwise it is restored.
        if (Directory.Exists(destination)) Directory.Delete(backup, true); else Directory.Move(backup, destination);
      }
      string staged = Path.Combine(root, "setup-" + Guid.NewGuid().ToString("N"));
      try {
        package.ExtractToDirectory(staged);
        string verified = Path.Combine(staged, "extension");
        foreach (string required in new string[] { "manifest.json", "manager.js" }) if (!File.Exists(Path.Combine(verified, required))) throw new IOException("安装包缺少 " + required + "。");
        Publish(verified, destination, backup);
        return destination;
      } finally { TryRemove(staged); }
    }
  }

  internal static void Publish(string staged, string destination, string backup) {
    bool preserved = Directory.Exists(destination);
    if (preserved) Directory.Move(destination, backup);
    try {
      Directory.Move(staged, destination);
    } catch {
      if (preserved) {
        // If restoring fails, the backup stays where the check before staging will restore it on
        // the next run.
        try { Directory.Move(backup, destination); } catch (Exception recovery) { throw new IOException("未能恢复原扩展目录。旧版已保留在 " + backup + "，可重新运行安装器恢复。", recovery); }
      }
      throw;
    }
    // Only reached after a successful move; a failed cleanup is ignored.
    TryRemove(backup);
  }

  private static void TryRemove(string folder) {
    try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
}
