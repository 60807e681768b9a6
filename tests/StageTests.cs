// 各段階を、画面のボタンと同じ順に kintone2pptx_lib を呼んで確かめる。
// 段階は作業フォルダの conf\ と database.sqlite を使うので、テストごとに空の作業フォルダへ移り、並列には走らせない。
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Data.SQLite;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json.Linq;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace kintone2pptx2.Tests
{
  /// <summary>
  /// Each instance makes a temp folder with an empty conf subfolder and makes it the working
  /// directory. Dispose stops the kintone listener, clears KINTONE_URL, restores TZ and the earlier
  /// directory, then deletes the folder.
  /// </summary>
  public class StageTests : IDisposable
  {
    private static readonly string exeDir = AppDomain.CurrentDomain.BaseDirectory;
    private readonly string before = Directory.GetCurrentDirectory();
    /// <summary>
    /// Saved so Dispose can put TZ back after the time-zone test changes it; if the variable was
    /// unset, setting it to null removes it again.
    /// </summary>
    private readonly string timeZone = Environment.GetEnvironmentVariable("TZ");
    private readonly string dir;
    private HttpListener kintone;

    public StageTests()
    {
      dir = Path.Combine(Path.GetTempPath(), "kintone2pptx2-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(Path.Combine(dir, "conf"));
      Directory.SetCurrentDirectory(dir);
    }

    public void Dispose()
    {
      kintone?.Stop();
      Environment.SetEnvironmentVariable("KINTONE_URL", null);
      Environment.SetEnvironmentVariable("TZ", timeZone);
      // Drops the cached local zone so that TimeZoneInfo.Local follows the restored TZ in later
      // tests.
      TimeZoneInfo.ClearCachedData();
      Directory.SetCurrentDirectory(before);
      Directory.Delete(dir, true);
    }

    // 見本アプリ (stubs/kintone/sample-app.json) を変えて kintone の代わりを空きポートで立て、KINTONE_URL をそこへ向ける
    private void StartKintone(Action<JObject> change = null)
    {
      // sample-app.json sits beside the test binary; the edited copy goes to app.json in this
      // test's folder, so each test's changes stay its own.
      var app = JObject.Parse(File.ReadAllText(Path.Combine(exeDir, "sample-app.json")));
      change?.Invoke(app);
      File.WriteAllText("app.json", app.ToString());
      // Binding port 0 lets the system pick a free loopback port; the probe is stopped at once so
      // the listener can take that port.
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      kintone = KintoneStub.Server.Start("app.json", "http://127.0.0.1:" + port + "/");
      Environment.SetEnvironmentVariable("KINTONE_URL", "http://127.0.0.1:" + port);
    }

    // 設定読込が書く kintone設定.json (見本アプリ向け、出力フィールドは空)
    private static void WriteConf(Action<JObject> change = null)
    {
      // app_id and api_token must equal app and api_token in the served app file, or the stub
      // answers 404 or 401.
      var conf = new JObject { ["domain"] = "example", ["space_id"] = "", ["app_id"] = "1", ["api_token"] = "sampletoken",
        ["query"] = "", ["isGuest"] = "", ["fields"] = new JArray() };
      change?.Invoke(conf);
      File.WriteAllText("conf/kintone設定.json", conf.ToString());
    }

    private static JArray Read(string file) => JArray.Parse(File.ReadAllText("conf/" + file));

    // フィールド取得とレコード取得 (画面のボタンと同じ呼び出し)
    private static void Download()
    {
      Form1.GetFields();
      Form1.GetRecords();
    }

    // database.sqlite に問い合わせ、各行を "|" でつないだ文字列で返す
    private static string[] Rows(string sql)
    {
      using (var conn = new SQLiteConnection("Data Source=database.sqlite;Version=3;"))
      using (var cmd = new SQLiteCommand(sql, conn))
      {
        conn.Open();
        using (var reader = cmd.ExecuteReader())
        {
          var rows = new System.Collections.Generic.List<string>();
          while (reader.Read())
          {
            // Convert.ToString turns a NULL column into an empty string, so a row with NULLs
            // prints as, for example, 4|||integer|... .
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader[i]))));
          }
          return rows.ToArray();
        }
      }
    }

    /// <summary>
    /// Linux libc readlink returns the number of bytes written, with no terminating zero, or -1 on
    /// failure.
    /// </summary>
    [DllImport("libc")]
    private static extern int readlink(string path, byte[] buffer, int size);

    // この作業フォルダの database.sqlite を開いているハンドルの数 (/proc/self/fd で数える)
    private int OpenDatabaseHandles()
    {
      var buffer = new byte[4096];
      // Each entry under /proc/self/fd links to an open file; a link ending in this folder's name
      // plus /database.sqlite is a handle on this test's database.
      return Directory.GetFileSystemEntries("/proc/self/fd").Count(fd =>
      {
        int length = readlink(fd, buffer, buffer.Length);
        return length > 0 && System.Text.Encoding.UTF8.GetString(buffer, 0, length).EndsWith(Path.GetFileName(dir) + "/database.sqlite");
      });
    }

    // action が終わったあとに開いたまま残した database.sqlite のハンドルの数
    private int HandlesLeftBy(Action action)
    {
      GC.Collect(); // 前の段階で捨てたコマンドが持つハンドルを片付けてから数える
      GC.WaitForPendingFinalizers();
      int handles = OpenDatabaseHandles();
      action();
      // A result of 0 means the action closed everything it opened; a negative result would mean
      // it also closed handles that were open before.
      return OpenDatabaseHandles() - handles;
    }

    [Fact]
    public void ReadConf_WritesTheThreeSettingFiles()
    {
      using (var book = new XLWorkbook())
      {
        // As the assertions check, B4 becomes app_id, row 6 from B onward gives the field codes,
        // B7 the query and B8 isGuest.
        var k = book.AddWorksheet("kintone");
        k.Cell("B2").Value = "example";
        k.Cell("B4").SetValue("12");
        k.Cell("B5").Value = "token";
        k.Cell("B6").Value = "件名";
        k.Cell("C6").Value = "状態";
        k.Cell("E6").Value = "金額"; // 空のセルの右は読まない
        k.Cell("B7").Value = "状態 = \"完了\"";
        k.Cell("B8").Value = "x";
        book.AddWorksheet("パワーポイント").Cell("B2").Value = "集計.pptx";
        var s = book.AddWorksheet("検索式");
        // On the search sheet, keys are in column A and SQL in column B from row 2; the keys
        // become the properties of 検索式.json in sheet order.
        s.Cell("A2").Value = "{全件}";
        s.Cell("B2").Value = "select count(*) from table";
        s.Cell("A3").Value = "{完了}";
        s.Cell("B3").Value = "select count(*) from table where 状態 = '完了'";
        book.SaveAs("設定.xlsx");
      }

      new kintone2pptx_lib().ReadConf("設定.xlsx");

      var conf = JObject.Parse(File.ReadAllText("conf/kintone設定.json"));
      Assert.Equal(new[] { "件名", "状態" }, conf["fields"].Values<string>());
      Assert.Equal("12", (string)conf["app_id"]);
      Assert.Equal("状態 = \"完了\"", (string)conf["query"]);
      Assert.Equal("x", (string)conf["isGuest"]);
      Assert.Equal("集計.pptx", (string)JObject.Parse(File.ReadAllText("conf/powerpoint.json"))["template"]);
      var search = JObject.Parse(File.ReadAllText("conf/検索式.json"));
      Assert.Equal(new[] { "{全件}", "{完了}" }, search.Properties().Select(p => p.Name));
      Assert.Equal("select count(*) from table where 状態 = '完了'", (string)search["{完了}"]);
    }

    [Fact]
    public void GetFields_LeavesOutSystemFieldsAndSorts()
    {
      StartKintone();
      WriteConf();

      Form1.GetFields();

      // The same order is checked against row 1 of the xlsx. 作成者, whose entry in the details file
      // has type CREATOR, is not in the list.
      var codes = new[] { "レコード番号", "件名", "区分", "受付日時", "期日", "状態", "金額" };
      Assert.Equal(codes, Read("全フィールド.json").Values<string>());
      Assert.Equal("CREATOR", (string)JObject.Parse(File.ReadAllText("conf/全フィールド詳細.json"))["作成者"]["type"]);
      using (var book = new XLWorkbook("conf/全フィールド.xlsx"))
      {
        Assert.Equal(codes, book.Worksheet("全フィールド").Row(1).CellsUsed().Select(c => c.GetString()));
      }
    }

    [Fact]
    public void GetRecords_PagesThroughEveryRecordOnce()
    {
      // 1201 records need more than two requests at the stub's 500-record maximum, for example 500
      // + 500 + 201, so paging must go past the second page.
      StartKintone(app => app["records"] = new JArray(Enumerable.Range(1, 1201).Select(i => new JObject {
        ["レコード番号"] = new JObject { ["type"] = "RECORD_NUMBER", ["value"] = i.ToString() },
        ["件名"] = new JObject { ["type"] = "SINGLE_LINE_TEXT", ["value"] = "件名" + i },
        ["状態"] = new JObject { ["type"] = "SINGLE_LINE_TEXT", ["value"] = "完了" } })));
      WriteConf(conf => conf["fields"] = new JArray("レコード番号", "件名"));

      Download();

      var records = Read("records.json");
      // Sorting and then comparing with 1..1201 fails on any gap or duplicate, whatever order the
      // pages arrived in.
      Assert.Equal(Enumerable.Range(1, 1201), records.Select(r => (int)r["レコード番号"]["value"]).OrderBy(n => n));
      Assert.All(records, r => Assert.Equal(new[] { "レコード番号", "件名" }, ((JObject)r).Properties().Select(p => p.Name)));
    }

    [Fact]
    public void EmptyFieldRow_RequestsAllFields()
    {
      StartKintone();
      WriteConf();

      Download();

      var codes = Read("全フィールド.json").Values<string>().ToArray();
      // Six records are expected, and with no fields chosen, each record must carry every code in
      // 全フィールド.json.
      Assert.Equal(6, Read("records.json").Count);
      Assert.All(Read("records.json"), r => Assert.Equal(codes.OrderBy(c => c), ((JObject)r).Properties().Select(p => p.Name).OrderBy(c => c)));
    }

    [Fact]
    public void GuestSpaceAndQuery_ReachTheGuestAppAndFilter()
    {
      // With space_id 7 on both sides, the stub answers only under /k/guest/7/v1/, so records
      // arrive only if the guest URL is used.
      StartKintone(app => app["space_id"] = "7");
      WriteConf(conf => { conf["space_id"] = "7"; conf["isGuest"] = "1"; conf["query"] = "状態 = \"完了\" and 金額 > 10000"; });

      Download();

      Assert.Equal(new[] { "3", "1" }, Read("records.json").Select(r => (string)r["レコード番号"]["value"]));
    }

    [Fact]
    public void WrongToken_ThrowsAndWritesNoRecords()
    {
      StartKintone();
      WriteConf();
      Download();
      // Deleted so that the assertion below can tell whether the failing fetch writes a new file.
      File.Delete("conf/records.json");
      WriteConf(conf => conf["api_token"] = "wrong");

      // The wrong token makes the stub answer 401 GAIA_IA02, and GetRecords must throw.
      Assert.ThrowsAny<Exception>(() => Form1.GetRecords());
      Assert.False(File.Exists("conf/records.json"));
    }

    [Fact]
    public void CreateDb_TypesColumnsAndStoresJstText()
    {
      StartKintone();
      WriteConf();
      Download();

      Form1.CreateDb();
      Form1.CreateDb(); // 二度目の取り込みで行は増えない

      Assert.Equal(new[] { "レコード番号|TEXT", "件名|TEXT", "区分|TEXT", "受付日時|TIMESTAMP", "期日|TIMESTAMP", "状態|TEXT", "金額|NUMBER" },
        Rows("select name, type from pragma_table_info('tbl1')"));
      // DATETIME は JST の文字列、DATE はそのまま、空の DATETIME は空のまま、NUMBER は数値、チェックボックスは JSON の文字列
      Assert.Equal(new[] { "1|2024-01-01 09:00:00|2024-01-10|integer|[\"訪問\"]", "4|||integer|[\"メール\"]" },
        Rows("select レコード番号, cast(受付日時 as text), cast(期日 as text), typeof(金額), 区分 from tbl1 where レコード番号 in ('1', '4') order by レコード番号"));
      Assert.Equal("6", Rows("select count(*) from tbl1").Single());
    }

    [Fact]
    public void ConvertUtcToJst_ReadsUtcOnAnyZoneAndRejectsATimeThatWillNotParse()
    {
      Environment.SetEnvironmentVariable("TZ", "America/New_York"); // UTC でない時間帯の機械
      TimeZoneInfo.ClearCachedData();
      // Midnight UTC plus nine hours is 09:00 JST, and the result must not change under New York
      // time.
      Assert.Equal("2024-01-01 09:00:00", kintone2pptx_lib.ConvertUtcToJst("2024-01-01T00:00:00Z"));
      // Month 13 cannot be parsed and must raise ArgumentException rather than give a time.
      Assert.Throws<ArgumentException>(() => kintone2pptx_lib.ConvertUtcToJst("2024-13-01T00:00:00Z"));
    }

    [Fact]
    public void SqlExecute_StoresEachKeysCount()
    {
      StartKintone();
      WriteConf();
      Download();
      Form1.CreateDb();
      File.WriteAllText("conf/検索式.json", new JObject { ["{全件}"] = "select count(*) from table",
        ["{完了}"] = "select count(*) from table where 状態 = '完了'" }.ToString());

      Assert.Equal(0, HandlesLeftBy(Form1.Search)); // 検索のたびの接続は閉じている

      var data = JObject.Parse(File.ReadAllText("conf/ppt用データ.json"));
      // Counts come back as strings: six records in all, three with 状態 完了.
      Assert.Equal("6", (string)data["{全件}"]);
      Assert.Equal("3", (string)data["{完了}"]);
    }

    // createPpt はテンプレートと出力先を実行ファイル (テストではテストホスト) の横に探すので、
    // createPpt と同じ形の Windows パスで ReplaceText を呼ぶ
    [Fact]
    public void ReplaceText_FillsTheKeyCellsOfACopy()
    {
      string template = Path.Combine(exeDir, "template", "集計.pptx");
      byte[] before = File.ReadAllBytes(template);
      var data = JObject.Parse("{ \"{全件}\": \"6\", \"{完了}\": \"3\" }");

      // The stub's LocalPath turns these backslash paths into local ones; trimming the slash from
      // exeDir avoids a doubled separator.
      new kintone2pptx_lib().ReplaceText(data, exeDir.TrimEnd('/') + "\\template\\集計.pptx", Directory.GetCurrentDirectory() + "\\集計_20240101_000000.pptx");

      // The template must be unchanged byte for byte after the copy is filled.
      Assert.Equal(before, File.ReadAllBytes(template));
      using (var doc = PresentationDocument.Open("集計_20240101_000000.pptx", false))
      {
        var cells = doc.PresentationPart.SlideParts.Single().Slide.Descendants<A.TableCell>().Select(c => c.InnerText);
        // Cells appear in row order: {全件} and {完了} are replaced by 6 and 3, while {対応中} and {高額}
        // have no entry in data and stay as they are.
        Assert.Equal(new[] { "項目", "件数", "全件", "6", "完了", "3", "対応中", "{対応中}", "金額1万円以上", "{高額}" }, cells);
      }
      // テンプレートがなければ例外になり、出力ファイルはできない
      Assert.ThrowsAny<Exception>(() => new kintone2pptx_lib().ReplaceText(data, exeDir.TrimEnd('/') + "\\template\\無い.pptx", Directory.GetCurrentDirectory() + "\\無い_20240101_000000.pptx"));
      Assert.False(File.Exists("無い_20240101_000000.pptx"));
    }

    [Fact]
    public void Sqlite3Lib_FillsTbl3AndPrintsTbl1()
    {
      StartKintone();
      WriteConf();
      Download();
      Form1.CreateDb();
      var fields = new JArray("レコード番号", "状態", "区分");

      var lib = new sqlite3_lib();
      lib.CreateTable(fields);
      lib.insertData(fields, Read("records.json"));
      // Inserting the same records twice must still leave six rows in tbl3.
      lib.insertData(fields, Read("records.json"));
      var output = new StringWriter();
      var console = Console.Out;
      Console.SetOut(output);
      // selectData prints to the console, so its output is captured here and the old writer is
      // restored even if it throws.
      try { lib.selectData(); } finally { Console.SetOut(console); }

      int count = 0;
      // selecOne returns the count as an int and must close its connection; three rows have 状態 完了.
      Assert.Equal(0, HandlesLeftBy(() => count = lib.selecOne("select count(*) from tbl3 where 状態 = '完了'")));
      Assert.Equal(3, count);
      Assert.Equal("[\"電話\",\"メール\"]", Rows("select 区分 from tbl3 where レコード番号 = '2'").Single());
      Assert.Equal("6", Rows("select count(*) from tbl3").Single());
      Assert.StartsWith("6" + Environment.NewLine + "納品" + Environment.NewLine, output.ToString());
    }
  }
}
