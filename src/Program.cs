/*
 * Entry point: turns on visual styles and GDI text rendering for controls, then runs Form1 until
 * its window closes.
 */
namespace kintone2pptx2
{
  using System;
  using System.Windows.Forms;

  internal static class Program
  {
    // アプリケーションのエントリポイント
    [STAThread]
    static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new Form1());
    }
  }
}
