// kintone の代わり (stand-in)。kintone はクラウドサービスでここからは届かないため、kintone2pptx_lib が
// 送る REST API の GET (フィールド定義とレコード) にだけ答える、ループバックの小さな HTTP サーバー。
// アプリ一つを JSON ファイル (app, api_token, space_id, properties, records) から返す。
// 使い方: mono kintone-stub.exe sample-app.json http://127.0.0.1:8080/
namespace KintoneStub
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Threading;
  using Newtonsoft.Json.Linq;

  public static class Server
  {
    public static void Main(string[] args)
    {
      Start(args[0], args[1]);
      Console.WriteLine("kintone stand-in: " + args[1]);
      Thread.Sleep(Timeout.Infinite);
    }

    // prefix (例 http://127.0.0.1:8080/) で待ち受ける。止めるには返した HttpListener を Stop する
    public static HttpListener Start(string appFile, string prefix)
    {
      var app = JObject.Parse(File.ReadAllText(appFile));
      var listener = new HttpListener();
      listener.Prefixes.Add(prefix);
      listener.Start();
      new Thread(() =>
      {
        while (listener.IsListening)
        {
          HttpListenerContext context;
          try { context = listener.GetContext(); }
          catch (Exception) { return; }
          Reply(app, context);
        }
      }) { IsBackground = true }.Start();
      return listener;
    }

    // エラーは kintone と同じく、状態コードと code・message を持つ JSON で返す
    private class KintoneError : Exception
    {
      public readonly int Status;
      public readonly string Code;

      public KintoneError(int status, string code, string message) : base(message)
      {
        Status = status;
        Code = code;
      }
    }

    private static void Reply(JObject app, HttpListenerContext context)
    {
      int status = 200;
      JObject body;
      try
      {
        body = Answer(app, context.Request);
      }
      catch (KintoneError e)
      {
        status = e.Status;
        body = new JObject { ["code"] = e.Code, ["id"] = Guid.NewGuid().ToString("N"), ["message"] = e.Message };
      }
      var bytes = Encoding.UTF8.GetBytes(body.ToString());
      context.Response.StatusCode = status;
      context.Response.ContentType = "application/json; charset=utf-8";
      context.Response.OutputStream.Write(bytes, 0, bytes.Length);
      context.Response.Close();
    }

    private static JObject Answer(JObject app, HttpListenerRequest request)
    {
      // Only an exact match with the one stored token passes here; kintone also accepts several
      // comma-separated tokens in this header.
      if (request.Headers["X-Cybozu-API-Token"] != (string)app["api_token"])
        throw new KintoneError(401, "GAIA_IA02", "APIトークンが正しくありません。");

      string[] raw = request.RawUrl.Split(new[] { '?' }, 2);
      var query = new NameValueCollection();
      foreach (string pair in (raw.Length > 1 ? raw[1] : "").Split('&'))
      {
        int eq = pair.IndexOf('=');
        if (eq > 0) query[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
      }

      // ゲストスペースのアプリはゲストスペースの URL でだけ、ほかのアプリは通常の URL でだけ見つかる
      string space = (string)app["space_id"] ?? "";
      string root = space == "" ? "/k/v1/" : "/k/guest/" + space + "/v1/";
      if (!raw[0].StartsWith(root) || query["app"] != (string)app["app"])
        throw new KintoneError(404, "GAIA_AP01", "指定したアプリが見つかりません。");

      string api = raw[0].Substring(root.Length);
      if (api == "app/form/fields.json")
        return new JObject { ["properties"] = app["properties"] };
      if (api == "records.json")
        return Records(app, query);
      throw new KintoneError(404, "CB_NO01", "指定した API が見つかりません。");
    }

    // query: 条件 (フィールド 演算子 値 を and でつなぐ) order by フィールド asc|desc limit 件数 offset 位置
    private static JObject Records(JObject app, NameValueCollection query)
    {
      var m = Regex.Match(query["query"] ?? "",
        @"^\s*(?<cond>.*?)\s*(order\s+by\s+(?<order>\S+)\s+(?<dir>asc|desc))?\s*(limit\s+(?<limit>\d+))?\s*(offset\s+(?<offset>\d+))?\s*$",
        RegexOptions.IgnoreCase);
      int limit = m.Groups["limit"].Success ? int.Parse(m.Groups["limit"].Value) : 100;
      // Offset has no upper bound in this stub, while kintone rejects offsets above 10000.
      int offset = m.Groups["offset"].Success ? int.Parse(m.Groups["offset"].Value) : 0;
      if (limit > 500)
        throw new KintoneError(400, "GAIA_QU01", "limit には 500 以下の値を指定してください。");

      var matched = app["records"].Children<JObject>().Where(r => Matches(r, m.Groups["cond"].Value)).ToList();
      if (m.Groups["order"].Success)
      {
        string field = m.Groups["order"].Value;
        matched = matched.OrderBy(r => Value(r, field), Comparer<string>.Create(Compare)).ToList();
        if (m.Groups["dir"].Value.ToLower() == "desc") matched.Reverse();
      }

      // fields が指定されたら、各レコードはそのフィールドだけを持つ
      var fields = (query["fields"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
      var records = matched.Skip(offset).Take(limit)
        .Select(r => fields.Length == 0 ? r : new JObject(r.Properties().Where(p => fields.Contains(p.Name))));
      var result = new JObject { ["records"] = new JArray(records) };
      if (query["totalCount"] == "true") result["totalCount"] = matched.Count.ToString();
      return result;
    }

    private static bool Matches(JObject record, string cond)
    {
      if (cond == "") return true;
      foreach (string term in Regex.Split(cond, @"\s+and\s+", RegexOptions.IgnoreCase))
      {
        // Each term must be a field, one of = != > < >= <=, and a quoted string or a number.
        // kintone also accepts or, parentheses, in, not in, like and functions, which this stub
        // rejects with GAIA_IQ11.
        var t = Regex.Match(term, @"^(?<field>[^\s!=<>]+)\s*(?<op>!=|>=|<=|=|>|<)\s*(""(?<text>[^""]*)""|(?<number>-?\d+(\.\d+)?))$");
        if (!t.Success)
          throw new KintoneError(400, "GAIA_IQ11", "クエリ記法が間違っています。");
        int c = Compare(Value(record, t.Groups["field"].Value), t.Groups["text"].Success ? t.Groups["text"].Value : t.Groups["number"].Value);
        string op = t.Groups["op"].Value;
        bool ok = op == "=" ? c == 0 : op == "!=" ? c != 0 : op == ">" ? c > 0 : op == "<" ? c < 0 : op == ">=" ? c >= 0 : c <= 0;
        if (!ok) return false;
      }
      return true;
    }

    private static string Value(JObject record, string field)
    {
      return record[field]?["value"]?.ToString() ?? "";
    }

    // 両方が数値なら数値として、そうでなければ文字列として比べる
    private static int Compare(string a, string b)
    {
      decimal x, y;
      if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out x)
        && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out y))
        return x.CompareTo(y);
      return string.CompareOrdinal(a, b);
    }
  }
}
