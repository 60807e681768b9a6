/*
 * Runs the program's stages from buttons. Each handler creates a new kintone2pptx_lib, calls it in
 * a fixed order and then shows a message. Every stage except setting load and slide creation calls
 * LoadConf first. Record fetch and database creation also call LoadFields, and database creation
 * loads the records before it makes and fills the table. The stage sequences are internal static
 * methods so tests run the same calls. If the library throws, the completion message is not shown.
 */
namespace kintone2pptx2
{
  using System;
  using System.Windows.Forms;

  // メイン画面: 一つのボタンが一つの段階を動かす。各段階は conf\ のファイルを次の段階へ渡す
  public partial class Form1 : Form
  {
    public Form1()
    {
      InitializeComponent();
    }

    // 設定読込: Excel 設定ファイルを選んで conf\ の設定 JSON にする
    private void btnReadConf_Click(object sender, EventArgs e)
    {
      using (var dialog = new OpenFileDialog())
      {
        dialog.Filter = "Excel ファイル (*.xlsx)|*.xlsx";
        dialog.RestoreDirectory = true; // 作業フォルダ (conf\ の場所) を変えない
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
          return;
        }
        // A fresh library object is made for each click, so this form itself keeps nothing from
        // one click to the next.
        new kintone2pptx_lib().ReadConf(dialog.FileName);
      }
      MessageBox.Show(this, "設定を読み込みました。");
    }

    // フィールド取得
    private void btnGetFields_Click(object sender, EventArgs e)
    {
      GetFields();
      MessageBox.Show(this, "フィールドを取得しました。");
    }

    // レコード取得
    private void btnGetRecords_Click(object sender, EventArgs e)
    {
      GetRecords();
      MessageBox.Show(this, "レコードを取得しました。");
    }

    // DB作成
    private void btnCreateDb_Click(object sender, EventArgs e)
    {
      CreateDb();
      MessageBox.Show(this, "データベースを作成しました。");
    }

    // 検索実行
    private void btnSearch_Click(object sender, EventArgs e)
    {
      Search();
      MessageBox.Show(this, "検索を実行しました。");
    }

    // 各段階がライブラリを呼ぶ順 (テストもこれを通す)
    internal static void GetFields()
    {
      var lib = new kintone2pptx_lib();
      lib.LoadConf();
      lib.GetFields();
    }

    internal static void GetRecords()
    {
      var lib = new kintone2pptx_lib();
      lib.LoadConf();
      lib.LoadFields();
      lib.GetRecords();
    }

    internal static void CreateDb()
    {
      var lib = new kintone2pptx_lib();
      lib.LoadConf();
      lib.LoadFields();
      lib.loadRecords();
      lib.CreateTable();
      lib.insertData();
    }

    internal static void Search()
    {
      var lib = new kintone2pptx_lib();
      lib.LoadConf();
      // Search needs only the settings, not the fields or records that the other stages load.
      lib.sqlExecute();
    }

    // パワポ作成
    private void btnCreatePpt_Click(object sender, EventArgs e)
    {
      new kintone2pptx_lib().createPpt();
      MessageBox.Show(this, "パワーポイントを作成しました。");
    }
  }
}
