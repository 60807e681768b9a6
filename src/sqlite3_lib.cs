/*
 * Provides a second set of SQLite helpers that take fields and records as arguments rather than
 * instance state, working on the fixed table tbl3 in database.sqlite. CreateTable makes every
 * column text, and insertData empties the table and inserts one parameterized row per record. It
 * keeps each field's raw value, with no JST conversion. selecOne runs any scalar query, while
 * selectData prints the first two columns of tbl1 to the console. Column names go through
 * kintone2pptx_lib.QuoteName, so both classes quote them the same way.
 */
namespace kintone2pptx2
{
  using System;
  using System.Data.SQLite;
  using Newtonsoft.Json.Linq;
  using System.Diagnostics;


    class sqlite3_lib
    {
        // テーブルを作る
        public void CreateTable(JArray arrFields)
        {
            // The name is fixed and independent of any app id, so each call replaces the same
            // table.
            string tb = "tbl3";
            // SQLite データベースの接続
            SQLiteConnection conn = new SQLiteConnection("Data Source=database.sqlite;Version=3;");
            conn.Open();

            // Dropping first discards the earlier rows and columns before the new definition is
            // built.
            SQLiteCommand cmd = new SQLiteCommand("drop table if exists " + tb, conn);
            cmd.ExecuteNonQuery();

            try
            {
                string sql = "create table if not exists " + tb + " (" + System.Environment.NewLine;
                int i = 0;
                //テーブルのフィールド定義作成
                foreach (JToken item in arrFields)
                {
                    string colName = kintone2pptx_lib.QuoteName(item.ToString());
                    // The first column has no comma and later ones are prefixed by ", ".
                    if (i == 0)
                    {
                        sql = sql + string.Format("{0} text", colName) + System.Environment.NewLine;
                    }
                    else
                    {
                        /*
                         * 2行目以降のフィールド定義を作成
                            */

                        sql = sql + string.Format(", {0} text", colName) + System.Environment.NewLine;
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
                conn.Close();
            }

        }


        // valueをstringにしてJSON配列をjsonに作り変える
        private JArray ConvertJArrayToSimplifiedJArray(JArray jsonArray)
        {
            JArray resultArray = new JArray();

            foreach (var item in jsonArray)
            {
                JObject newItem = new JObject();
                foreach (var property in item.Children<JProperty>())
                {
                    // Only each field's value is kept; DATETIME strings stay in kintone's original
                    // form.
                    newItem[property.Name] = property.Value["value"];
                }
                resultArray.Add(newItem);
            }

            return resultArray;
        }


        // sqliteテーブルにデータをインポートする
        public void insertData(JArray fields, JArray data)
        {
            string tb = "tbl3";
            // SQLite データベースの接続文字列 (途中で例外になってもメソッドを抜けるときに閉じる)
            using SQLiteConnection conn = new SQLiteConnection("Data Source=database.sqlite;Version=3;");
            conn.Open();

            // 削除してからインポートする VVVVVVVVVV
            SQLiteCommand cmd = new SQLiteCommand("delete from " + tb, conn);
            // All rows are removed first, so the table ends up holding only the passed data.
            cmd.ExecuteNonQuery();
            // 削除してからインポートする ^^^^^^^^^^

            // データ配列
            JArray d = ConvertJArrayToSimplifiedJArray(data);
            foreach (JObject record in d)
            {
                // フィールドリスト＆値リスト作る
                string fieldlist = "";
                string value = "( ";
                cmd = new SQLiteCommand(conn);
                int p = 0;
                foreach (JToken f in fields)
                {
                    string col = (string)f;

                    // A missing field is stored as an empty string. 配列やオブジェクトの値 (チェックボックス
                    // など) は JSON の文字列にして入れる。
                    string val = record[col] is JContainer ? record[col].ToString(Newtonsoft.Json.Formatting.None) : (string)record[col];

                    fieldlist = fieldlist + kintone2pptx_lib.QuoteName(col) + ",";
                    value = value + "@p" + p + ",";
                    // Parameter names follow column order, so @p0 binds the first entry of fields.
                    cmd.Parameters.AddWithValue("@p" + p, val ?? "");
                    p++;
                }
                fieldlist = fieldlist.Substring(0, fieldlist.Length - 1);
                value = value.Substring(0, value.Length - 1) + " )";

                // 同様のinsert文を実行する
                string insertQuery = "insert into " + tb + " (" + fieldlist + ") values " + value;
                // The logged text shows placeholders, not the bound values.
                Debug.WriteLine(insertQuery);
                cmd.CommandText = insertQuery;
                cmd.ExecuteNonQuery();

            }

            // 接続を閉じる
            conn.Close();
        }
        // テーブルから選択する
        public void selectData()
        {
            // SQLite データベースの接続文字列
            SQLiteConnection conn = new SQLiteConnection("Data Source=database.sqlite;Version=3;");

            conn.Open();
            conn.EnableExtensions(true);

            try
            {
                // This reads tbl1, not tbl3, and prints the first two columns of each row.
                string sql = "select * from tbl1";
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                SQLiteDataReader rdr = cmd.ExecuteReader();

                while (rdr.Read())
                {
                    Console.WriteLine(rdr[0]);
                    Console.WriteLine(rdr[1]);
                }

                rdr.Close();
            }

            finally
            {
                conn.Close();
            }

        }
        // selectの一項目だけを返す　戻り値：整数
        public int selecOne(string sql)
        {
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
    }
}
