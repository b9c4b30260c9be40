/*
 * Runs the decoder program named in the settings on a dump file, from that file's folder, and
 * saves all of its standard output to a same-named .html file there, returning that file's path.
 */
using System.IO;
using System.Diagnostics;

namespace GuardusTools
{
  class CDecoder
  {

    public static string DecodeDump(string fileName)
    {
      Process p = new Process();
      p.StartInfo.FileName = GuardusTools.Properties.Settings.Default.DecoderPath;
      p.StartInfo.Arguments = Path.GetFileName(fileName);
      p.StartInfo.WorkingDirectory = Path.GetDirectoryName(fileName);
      p.StartInfo.CreateNoWindow = true;
      p.StartInfo.UseShellExecute = false;
      p.StartInfo.RedirectStandardOutput = true;

      p.Start();
      string txtName = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".html");
      
      StreamWriter sw = File.CreateText(txtName);
      // All output is read before WaitForExit, so the child is not left blocked on a full output
      // pipe.
      sw.Write(p.StandardOutput.ReadToEnd());
      sw.Close();
      p.WaitForExit(20000);
      p.Close();
      return txtName;
    }
  }
}
