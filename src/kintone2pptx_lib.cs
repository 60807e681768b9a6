/*
 * Turns a kintone app's records into a filled-in PowerPoint slide, passing data through JSON files
 * under conf and a local SQLite database. The steps run in order and share instance fields and
 * files. ReadConf converts the Excel settings workbook to JSON, and LoadConf reads it back into
 * the connection fields. GetFields and LoadFields fetch and reload the field list, and GetRecords
 * or loadRecords supply the records. CreateTable and insertData rebuild the table, sqlExecute runs
 * each named SQL expression into a key-to-number map, and createPpt copies the template with
 * matching table cells replaced. Every kintone call goes through kintoneApi, which picks token or
 * password headers and the guest-space path.
 */
namespace kintone2pptx2
{
  using Microsoft.Office.Interop.PowerPoint;
  using Microsoft.Office.Core;
  using Newtonsoft.Json.Linq;
  using NLog;
  using System;
  using System.Net.Http;
  using System.IO;
  using System.Linq;
  using System.Text;
  using ClosedXML.Excel;
  using System.Data.SQLite;
  using System.Runtime.InteropServices;
  using System.Diagnostics;


  /// <summary>
  /// An instance carries one app's settings and data between steps, so a method that reads a field
  /// must run after the step that fills it; a fresh instance needs LoadConf first.
  /// </summary>
  internal class kintone2pptx_lib
  {
    static private NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();   // ロガー 

    /// <summary>
    /// domain through isGuest are filled only by LoadConf; kintoneApi and the table-name code read
    /// them.
    /// </summary>
    private string domain = null; //サーバーのドメイン
    private string space_id = null; // ゲストスペースID
    private string app_id = null; // kintone アプリID
    private string api_token = null; // kintone api token
    private Boolean isGuest = false; //ゲストスペースフラグ true：ゲストスペースｆｌａｇ ｆａｌｓｅ：ゲストスペースではない
    private string user_pw64 = null;// コード変換済み kintone ユーザ名：パスワード

    /// <summary>
    /// Starts empty and is replaced by LoadConf with the fields array from the JSON; while it is
    /// empty, GetAllRecords requests every code in arrFields instead.
    /// </summary>
    private JArray arrSelectedFields = new JArray(); //　設定画面で選択されたフィールド（表示、出力されるフィールド）
    private string query = null; // kintone query
    /// <summary>
    /// Set by LoadFields from 全フィールド.json. GetFields writes that file but does not set this field,
    /// so LoadFields must run before CreateTable, insertData, or GetAllRecords with no selection.
    /// </summary>
    private JArray arrFields = null; // 出力されるフィールド
    private JObject objFieldsDetail = null; // フィールドの詳細情報  

    /// <summary>
    /// Filled by GetRecords or loadRecords; insertData reads it.
    /// </summary>
    private JArray arrRecords = null;   // レコードの一覧    

    // Excel設定ファイルを読み込み
    public void ReadConf(string excel_file)
    {
      //Excelファイルを開く
      using (var workbook = new XLWorkbook(excel_file))
      {
        //kintone設定ファイル
        var conf = workbook.Worksheet("kintone");

        // Cells B2 to B5, B7 and B8 of the kintone sheet hold the settings, while row 6 holds the
        // selected fields across columns.
        JObject obj = new JObject();
        obj["domain"] = conf.Cell(2, 2).Value.ToString();//kintone ドメイン
        obj["space_id"] = conf.Cell(3, 2).Value.ToString();//kintone ゲストスペースID
        obj["app_id"] = conf.Cell(4, 2).Value.ToString();//kintone app id
        obj["api_token"] = conf.Cell(5, 2).Value.ToString();//kintone api tiken
        obj["query"] = conf.Cell(7, 2).Value.ToString(); // kintone query
        obj["isGuest"] = conf.Cell(8, 2).Value.ToString();// ゲストスペース flag

       
        // 選択されたフィールドのを配列にして書き出す
        arrSelectedFields.Clear();
        // 出力するフィールド
        for (int i = 2; i <= 500; i++)
        {
          // Row 6 is read from column B until the first empty cell or column 500, so a gap ends
          // the list and names after it are ignored.
          var fieldname = conf.Cell(6, i).Value.ToString();
          if(!(fieldname!="" && conf.Cell(6, i)!=null))
          {
            break;
          }
          arrSelectedFields.Add(fieldname);
        }
        // The same JArray instance is both the member field and the JSON value, so the written
        // file matches arrSelectedFields.
        obj["fields"] = arrSelectedFields;
        // JSON形式に変換して書き出す
        string json = obj.ToString();
        // The conf paths are relative to the current working directory, and the conf folder must
        // already exist for the write to succeed.
        File.WriteAllText("conf\\kintone設定.json", json);

        //パワーポイント設定ファイル
        conf = workbook.Worksheet("パワーポイント");
        obj = new JObject();
        obj["template"] = conf.Cell(2, 2).Value.ToString();//テンプレートファイル
        // JSON形式に変換して書き出す
        json = obj.ToString();
        File.WriteAllText("conf\\powerpoint.json", json);

        //検索式設定ファイル
        conf = workbook.Worksheet("検索式");
        obj = new JObject(); //key value jsonオブジェクト　例　{　検索キー　：　検索式　}
        // Rows 2 to the last used row become key/expression pairs from columns A and B; a repeated
        // key keeps the later row's expression because the indexer overwrites.
        int lastRow = conf.LastRowUsed().RowNumber();
        for (int i = 2; i <= lastRow; i++)
        {
          obj[conf.Cell(i, 1).Value.ToString()] = conf.Cell(i, 2).Value.ToString();
        }
        // JSON形式に変換して書き出す
        json = obj.ToString();
        File.WriteAllText("conf\\検索式.json", json);
      }
    }

    // 設定ファイルを読み込む
    public void LoadConf()
    {
      // JSON形式の設定ファイルを読み込む
      JObject obj = JObject.Parse(File.ReadAllText("conf\\kintone設定.json"));
      this.domain = obj["domain"].ToString();
      this.space_id = obj["space_id"].ToString();
      this.app_id = obj["app_id"].ToString();
      this.api_token = obj["api_token"].ToString();
      this.query = obj["query"].ToString();
      this.arrSelectedFields = (JArray)obj["fields"];

      // Any non-empty text in the guest cell turns guest mode on, including text such as 0 or
      // false.
      if (obj["isGuest"].ToString() == "")
      {
        isGuest = false;
      }
      else
      {
        isGuest = true;
      }

    }

    //フィールド詳細を取得して書き出す
    public void GetFields()
    {
      // kintone api urlづくり
      // https://{domain}.cybozu.com/k/v1/app/form/fields.json?app={app_id}
      string sub_url = "app/form/fields.json?app=" + this.app_id;
      // kintone apiリクエスト
      JObject obj = this.kintoneApi(sub_url, "get", null);
      // properties maps each field code to its definition object, which carries at least type and
      // code; CreateTable later reads the type from here.
      this.objFieldsDetail = (JObject)obj["properties"];

      //ユーザ登録フィールドを除外したフィールド一覧を取得、配列にて返します
      //出力するフィールドの並び順はアルファベット順
      string[] user_fields = { "GROUP", "STATUS_ASSIGNEE", "MODIFIER", "STATUS", "CATEGORY", "UPDATED_TIME", "CREATOR", "CREATED_TIME" };
      //JArray from Array
      JArray excludeUserFields = new JArray();

      foreach (var item in this.objFieldsDetail) // 全行ループ   
      {

        // Fields whose type is in user_fields are left out; every other field is kept under its
        // code.
        if (user_fields.Any(str => str == (string)item.Value["type"]) == false) // フィールド区分がユーザ登録系以外なら
        {
          excludeUserFields.Add((string)item.Value["code"]); // フィールド名をフィールド配列に格納
        }

      }

      var result_array = excludeUserFields.OrderBy(item => item).ToArray();

      // ファイル書き込み  /全フィールドの詳細情報、名前のみ
      System.IO.File.WriteAllText("conf\\全フィールド詳細.json", this.objFieldsDetail.ToString());
      System.IO.File.WriteAllText("conf\\全フィールド.json", JArray.FromObject(result_array).ToString());

      //// Excelの一行目にフィールド名を書く
      using (var workbook = new XLWorkbook())
      {
        // Only row 1 is written, one sorted code per column starting at A1.
        var sheet = workbook.Worksheets.Add("全フィールド");
        for (int i = 0; i < result_array.Length; i++)
        {
          sheet.Cell(1, i + 1).Value = result_array[i].ToString();
        }
        workbook.SaveAs("conf\\全フィールド.xlsx");
      }

    }

    // kintone api
    private JObject kintoneApi(string sub_url, string mode, JObject mainObj)// kintone api 
    {
      logger.Debug(mainObj);

      HttpClient client = new HttpClient();
      client.DefaultRequestHeaders.Add("ContentType", "application/json");
      // An empty or missing API token switches to password authentication with user_pw64;
      // otherwise only the token header is sent.
      if(this.api_token == null || this.api_token=="")
      {
        client.DefaultRequestHeaders.Add("X-Cybozu-Authorization", this.user_pw64);
        logger.Debug("パスワード認証");
      }
      else
      {
        client.DefaultRequestHeaders.Add("X-Cybozu-API-Token", this.api_token);
        logger.Debug("APIトークン認証");
      }

      // ゲストスペースがあるなら
      string guest = "";
      if (isGuest == true)
      {
        // Guest-space apps are addressed under /k/guest/{space_id}/v1/ instead of /k/v1/.
        guest = "guest/" + space_id + "/";
      }

      string url = (Environment.GetEnvironmentVariable("KINTONE_URL") ?? "https://" + this.domain + ".cybozu.com") + "/k/" + guest + "v1/" + sub_url;
      StringContent content = null;
      if (mainObj != null)
      {
        content = new StringContent(mainObj.ToString(), Encoding.UTF8, "application/json");
      }

      HttpResponseMessage response = null;
      // post and put send the JSON body, while get sends none, so mainObj matters only for writes;
      // each call blocks on .Result until the response arrives.
      if (mode == "post")
        response = client.PostAsync(url, content).Result; // post は デフォルト
      else if (mode == "put")
        response = client.PutAsync(url, content).Result;
      else if (mode == "get")
        response = client.GetAsync(url).Result;

      // 戻り値をString型で取得
      string responseString = response.Content.ReadAsStringAsync().Result;
      // The body is parsed as JSON whatever the HTTP status, so an error reply comes back to the
      // caller as an ordinary object.
      return JObject.Parse(responseString);
    }

    // フィールドのファイルを読み込む
    public void LoadFields()
    {
      // Both files are the ones GetFields wrote, so later steps can run without another API call.
      this.objFieldsDetail = JObject.Parse(File.ReadAllText("conf\\全フィールド詳細.json"));
      this.arrFields = JArray.Parse(File.ReadAllText("conf\\全フィールド.json"));

    }

    // 全てのレコードを取得
    public JArray GetAllRecords(string orderField)
    {
      JArray records = new JArray();
      // 出力するフィールド未選択のとき、全てのフィールドを取得する
      string fields = "";
      if (arrSelectedFields.Count() == 0)
      {
        // string.Join calls each token's ToString, which gives the bare code for string values,
        // e.g. a,b,c.
        fields = string.Join(",", arrFields);
      }
      else // 出力するフィールド選択済みのとき
      {
        fields = string.Join(",", arrSelectedFields);
      }

      // kintoneは一回のリクエストで最大件数500件を取得できるので、繰り返しリクエストして全件取得する
      int limit = 500;
      // Pages of 500 are fetched in descending orderField order; example: totalCount 1200 gives
      // requests at offsets 0, 500 and 1000, and 1500 then ends the loop.
      int offset = 0;
      int totalcount = 0;
      // The do-while makes the first request before totalCount is known, so even an empty result
      // costs one call.
      do
      {

        // this.query is placed in front of the order clause, so it is expected to be a plain
        // condition or empty.
        string page_query = string.Format("{0} order by {1} desc limit {2} offset {3}",this.query, orderField, limit, offset);
        // kintone api urlづくり
        // https://{domain}.cybozu.com/k/v1/records.json?app={app_id}&query=レコード番号 > 5250 order by レコード番号 desc limit 500 offset 0&fields=xx,xx,xx&totalCount=true 
        string sub_url = "records.json?app=" + this.app_id + "&totalCount=true" + "&query=" + page_query +  "&fields=" + fields;
        
        // kintone apiリクエスト
        JObject objresponse = this.kintoneApi(sub_url, "get", null);
        // 全件数
        totalcount = (int)objresponse["totalCount"];
        // レコード情報→全件取得結果に格納
        JArray objRecords = (JArray)objresponse["records"];
        // Merge appends this page's records after those already collected.
        records.Merge(objRecords);
        // 取得件数をカウント
        offset = offset + limit;

      } while (offset < totalcount); // 全件取得までループ

      return records;
    }

    // レコードを取得して外部ファイルに書き出す
    public void GetRecords()
    {
      // レコード番号 is the sort field passed to every page request.
      this.arrRecords = GetAllRecords("レコード番号");
      // ファイル書き込み（レコードの全内容）
      System.IO.File.WriteAllText("conf\\records.json", this.arrRecords.ToString());

    }

    // レコードファイルを読み込み
    public void loadRecords()
    {
      this.arrRecords = JArray.Parse(File.ReadAllText("conf\\records.json"));
    }

    // sqliteテーブルを作る
    public void CreateTable()
    {
      // The table name is concatenated into SQL, so the app id must make a valid SQLite identifier.
      // 列名 (フィールドコード) は QuoteName で囲んで SQL に入れる。
      string tb = "tbl" + app_id; // app_id is :テーブル名
      // SQLite データベースの接続
      SQLiteConnection conn = new SQLiteConnection("Data Source=database.sqlite;Version=3;");
      conn.Open();

      // The old table is dropped so the column set always follows arrFields; its rows are lost
      // until insertData refills them.
      SQLiteCommand cmd = new SQLiteCommand("drop table if exists " + tb, conn);
      cmd.ExecuteNonQuery();

      try
      {
        string sql = "create table if not exists " + tb + " (" + System.Environment.NewLine;
        int i = 0;

        //テーブルのフィールド定義作成
        foreach (JToken item in arrFields) {
          // Each code in arrFields must also be a key of objFieldsDetail, because its type is
          // looked up there.
          string colName = QuoteName(item.ToString());
          string colType = "text";
          //フィールドタイプ
          string field_type = (string)objFieldsDetail[item.ToString()]["type"];
          // NUMBER stays NUMBER, DATE and DATETIME become TIMESTAMP, and every other type is TEXT;
          // SQLite treats these as type affinities.
          if(field_type == "NUMBER")
          {
            colType = "NUMBER";
          }
          else if(field_type == "DATETIME" || field_type == "DATE")
          {
            colType = "TIMESTAMP";
          }
          else
          {
            colType = "TEXT";
          }

          // The first column has no leading comma and later ones start with ", ", so codes a and b
          // give ("a" TEXT, "b" NUMBER).
          if (i == 0)
          {
            sql = sql + String.Format("{0} {1}", colName, colType) + System.Environment.NewLine;
          }
          else
          {
            /*
             * 2行目以降のフィールド定義を作成
                */
            sql = sql + String.Format(", {0} {1}", colName, colType) + System.Environment.NewLine;
          }
          
          i++;
        }
      
      // テーブルを作る
      sql += ")";
      cmd = new SQLiteCommand(sql, conn);
      cmd.ExecuteNonQuery(); // テーブル作成
      }

      finally
      {
        // The connection is closed even when building or running the create statement fails.
        conn.Close();
      }

    }

    public static string ConvertUtcToJst(string utcTime)
    {
        DateTime utcDateTime;
        // AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal returns
        // the value with Kind set to Utc.
        if (!DateTime.TryParse(utcTime, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out utcDateTime))
        {
            throw new ArgumentException("Invalid UTC time format");
        }

        // JST は夏時間のない UTC+9 なので、どの OS でも同じ時差で作る。例: 2024-01-01T00:00:00Z は
        // 2024-01-01 09:00:00 になる。
        TimeZoneInfo jstZone = TimeZoneInfo.CreateCustomTimeZone("JST", TimeSpan.FromHours(9), "JST", "JST");
        // TryParse が UTC として読むので、ConvertTimeFromUtc には UTC の値が渡る
        DateTime jstDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, jstZone);

        // The output has no fractional seconds and no zone marker.
        return jstDateTime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    // 列名 (フィールドコード) を " で囲み、中の " は二つにする。CREATE と INSERT (sqlite3_lib も) が同じ形になるよう、ここだけで作る
    internal static string QuoteName(string name)
    {
      // Example: the code my"col becomes "my""col".
      return "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    // sqliteテーブルにデータをインポートする
    public void insertData()
    {
      // This must match the name CreateTable built from the same app_id.
      string tb = "tbl" + app_id;
      // SQLite データベースの接続文字列 (途中で例外になってもメソッドを抜けるときに閉じる)
      using SQLiteConnection conn = new SQLiteConnection("Data Source=database.sqlite;Version=3;");
      conn.Open();

      // 削除してからインポートする VVVVVVVVVV
      SQLiteCommand cmd = new SQLiteCommand("delete from " + tb, conn);
      // Every existing row is removed first, so after a run the table holds only the current
      // records.
      cmd.ExecuteNonQuery();
      // 削除してからインポートする ^^^^^^^^^^

      // データ配列
      JArray data = ConvertJArrayToSimplifiedJArray(this.arrRecords);
      // Each record gets its own command, parameters and INSERT statement.
      foreach (JObject d in data)
      {
        // フィールドリスト＆値リスト作る
        string fieldlist = "";
        string value = "( ";
        cmd = new SQLiteCommand(conn);
        int p = 0;
        foreach (JToken f in arrFields)
        {
          string col = (string)f;

          // Arrays and objects become compact JSON, other values are cast to string, and an absent
          // key gives null.
          string val = d[col] is JContainer ? d[col].ToString(Newtonsoft.Json.Formatting.None) : (string)d[col];

          fieldlist = fieldlist + QuoteName(col) + ",";
          // Placeholders are numbered by column position; example: fields a and b give ("a","b")
          // values ( @p0,@p1 ).
          value = value + "@p" + p + ",";
          // Missing fields are stored as an empty string rather than NULL. 配列やオブジェクトの値
          // (チェックボックス、ユーザー選択、テーブルなど) は JSON の文字列にして入れる。
          cmd.Parameters.AddWithValue("@p" + p, val ?? "");
          p++;
        }
        // Substring drops the trailing comma the loop leaves behind.
        fieldlist = fieldlist.Substring(0, fieldlist.Length - 1);
        value = value.Substring(0, value.Length - 1) + " )";

        // 同様のinsert文を実行する
        string insertQuery = "insert into " + tb + " (" + fieldlist + ") values " + value;
        cmd.CommandText = insertQuery;
        cmd.ExecuteNonQuery();

      }

      // 接続を閉じる
      conn.Close();
    }


    // valueをstringにしてJSON配列をjsonに作り変える
    private JArray ConvertJArrayToSimplifiedJArray(JArray jsonArray)
    {
      JArray resultArray = new JArray();

      // Each kintone record maps field codes to objects holding type and value; the result keeps
      // only the value under the same code.
      foreach (var item in jsonArray)
      {
        JObject newItem = new JObject();
        foreach (var property in item.Children<JProperty>())
        {
          // 日時フィールドでかつ値が空でないとき　タイムゾーンをJSTに変換する
          if( (string)property.Value["type"] == "DATETIME"
            && property.Value["value"].ToString()!="")
          {
            // insertData therefore stores DATETIME fields as yyyy-MM-dd HH:mm:ss text in JST,
            // while DATE and other types keep kintone's value unchanged.
            newItem[property.Name] = ConvertUtcToJst(property.Value["value"].ToString());
          }
          else
          {
            newItem[property.Name] = property.Value["value"];
          }

        }
        resultArray.Add(newItem);
      }

      return resultArray;
    }
    // 検索結果をJSON形式で出力する
    public void sqlExecute()
    {
      JObject search_conf = JObject.Parse(File.ReadAllText("conf\\検索式.json"));
      JObject json = new JObject();
      foreach( var prop in search_conf)
      {
        // セレクト文のテーブル名部分 (単語の table) をアプリIDに置き換えてからセレクトを実行する
        string sql = System.Text.RegularExpressions.Regex.Replace(prop.Value.ToString(), @"\btable\b", "tbl" + app_id);
        // Word boundaries leave names such as tables or table_x alone; example: select count(*)
        // from table with app_id 5 runs against tbl5.
        int num = this.selecOne(sql);
        // Results are saved as strings keyed by search name, and these keys are the cell texts
        // ReplaceText looks for.
        json[prop.Key] = string.Format("{0}", num);
      }
      // ファイル書き込み
      System.IO.File.WriteAllText("conf\\ppt用データ.json", json.ToString());
    }



    // selectの一項目だけを返す　戻り値：整数
    public int selecOne(string sql)
    {
      // -1 is only the starting value; the scalar result always replaces it, and a non-numeric
      // first column makes Convert.ToInt32 throw.
      int rec = -1;
      
      // SQLite データベースの接続文字列 (メソッドを抜けるときに閉じる)
      using SQLiteConnection conn = new SQLiteConnection("Data Source=database.sqlite;Version=3;");
      conn.Open();

      using (var cmd = new SQLiteCommand(sql, conn))
      {
        // スカラー値を取得
        rec = Convert.ToInt32(cmd.ExecuteScalar());
      }

      return rec;
    }

    public void createPpt()
    {
      // ファイル読み込み　powerpoint　テンプレートファイル名を取得している
      JObject conf_ppt = JObject.Parse(File.ReadAllText("conf\\powerpoint.json"));
      JObject ppt_data = JObject.Parse(File.ReadAllText("conf\\ppt用データ.json"));

      // The template and output folders sit next to the executable, whereas the conf files use the
      // working directory.
      string path = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
      string template_file = (string)conf_ppt["template"];
      // テンプレートファイル名とファイル名上書き
      string[] parts = template_file.Split('.');
      // The last dot separates name from extension; example: report.v2.pptx gives
      // report.v2_yyyyMMdd_HHmmss.pptx stamped with the current local time.
      string fileNameWithoutExtension = string.Join(".", parts, 0, parts.Length - 1);
      string fileExtension = parts[parts.Length - 1];
      string currentDateTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
      string output_file = fileNameWithoutExtension + "_" + currentDateTime + "." + fileExtension;
      // テンプレートファイルのパス
      string template_path = path + "\\template\\" + template_file;
      //書き出し先ファイルのパス
      string output_path = path + "\\output\\" + output_file;

      // パワーポイント書き出し
      this.ReplaceText(ppt_data, template_path, output_path);

    }

    // パワーポイントの検索文字列を置き換えて別名で保存
    public void ReplaceText(JObject ppt_data, string template_path, string output_path)
    {
      // パワーポイント起動
      Microsoft.Office.Interop.PowerPoint.Application pptApp = new Microsoft.Office.Interop.PowerPoint.ApplicationClass();
      // It is declared outside try so finally can close it only when Open succeeded.
      Presentation presentation = null;
  
      // Open's flags are ReadOnly, Untitled and WithWindow, all off, so the file opens editable
      // and with no visible window.
      try
      {

        // テンプレートファイルを開く
        presentation = pptApp.Presentations.Open(template_path
          , MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);

        // 1ページ目のスライドからすべてのシェイプを取り出す
        foreach(Shape shape in presentation.Slides[1].Shapes)
        {
          // Only the first table on slide 1 is handled, because the break after it skips the
          // remaining shapes.
          if(shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
          {
            // テーブル描画して取得
            Table table = shape.Table;
            // テーブルのすべてのセルをループ処理
            for (int row = 1; row <= table.Rows.Count; row++)
            {
              for (int col = 1; col <= table.Columns.Count; col++)
              {
                // セルのテキストを取得
                string text = table.Cell(row, col).Shape.TextFrame.TextRange.Text;
                // 置換文字列があれば置換
                foreach (JProperty prop in ppt_data.Properties())
                {
                  // A cell is replaced only when its whole text equals a key exactly; partial
                  // matches or extra spaces do not count.
                  if(text == prop.Name)
                  {
                    table.Cell(row, col).Shape.TextFrame.TextRange.Text = (string)prop.Value;
                  }
                }

                Debug.WriteLine(text);
              }
            }
            break;
          }
          else
          {
            Debug.WriteLine(shape.Name);
          }
        }
        
        // 置換されたPowerPointプレゼンテーションを別の名前で保存（操作を元に戻せないので）
        presentation.SaveAs(output_path, PpSaveAsFileType.ppSaveAsDefault);

      }
      catch (System.Exception ex)
      {
        // エラーはデバッグ出力に書いてから呼び出し元へ投げ直す (ファイルができていないのに成功としない)
        Debug.WriteLine("エラー: " + ex.Message);
        throw;
      }

      finally
      {
        // 終了処理 (失敗したときも閉じて PowerPoint を終わらせる)
        presentation?.Close();
        // Quit runs even after an error so no PowerPoint process stays open, and ReleaseObject
        // then drops the runtime's COM reference.
        pptApp.Quit();
        // リソースの解放 
        ReleaseObject(pptApp);
      }
      // Collecting and waiting for finalizers frees leftover COM wrappers such as shapes and
      // tables; these lines run only when no exception escaped.
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }


    private static void ReleaseObject(object obj)
    {
      try
      {
        // A failure here is only written to debug output and never reaches the caller.
        Marshal.ReleaseComObject(obj);
      }
      catch (Exception ex)
      {
        Debug.WriteLine("COMオブジェクトの解放中にエラーが発生しました: " + ex.Message);
        
      }
    }

  }



}
