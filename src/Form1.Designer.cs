namespace kintone2pptx2
{
  partial class Form1
  {
    /// <summary>
    /// 必要なデザイナー変数です。
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// 使用中のリソースをすべてクリーンアップします。
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows フォーム デザイナーで生成されたコード

    private void InitializeComponent()
    {
      this.btnReadConf = new System.Windows.Forms.Button();
      this.btnGetFields = new System.Windows.Forms.Button();
      this.btnGetRecords = new System.Windows.Forms.Button();
      this.btnCreateDb = new System.Windows.Forms.Button();
      this.btnSearch = new System.Windows.Forms.Button();
      this.btnCreatePpt = new System.Windows.Forms.Button();
      this.SuspendLayout();
      //
      // btnReadConf
      //
      this.btnReadConf.Location = new System.Drawing.Point(20, 20);
      this.btnReadConf.Name = "btnReadConf";
      this.btnReadConf.Size = new System.Drawing.Size(200, 35);
      this.btnReadConf.TabIndex = 0;
      this.btnReadConf.Text = "設定読込";
      this.btnReadConf.UseVisualStyleBackColor = true;
      this.btnReadConf.Click += new System.EventHandler(this.btnReadConf_Click);
      //
      // btnGetFields
      //
      this.btnGetFields.Location = new System.Drawing.Point(20, 65);
      this.btnGetFields.Name = "btnGetFields";
      this.btnGetFields.Size = new System.Drawing.Size(200, 35);
      this.btnGetFields.TabIndex = 1;
      this.btnGetFields.Text = "フィールド取得";
      this.btnGetFields.UseVisualStyleBackColor = true;
      this.btnGetFields.Click += new System.EventHandler(this.btnGetFields_Click);
      //
      // btnGetRecords
      //
      this.btnGetRecords.Location = new System.Drawing.Point(20, 110);
      this.btnGetRecords.Name = "btnGetRecords";
      this.btnGetRecords.Size = new System.Drawing.Size(200, 35);
      this.btnGetRecords.TabIndex = 2;
      this.btnGetRecords.Text = "レコード取得";
      this.btnGetRecords.UseVisualStyleBackColor = true;
      this.btnGetRecords.Click += new System.EventHandler(this.btnGetRecords_Click);
      //
      // btnCreateDb
      //
      this.btnCreateDb.Location = new System.Drawing.Point(20, 155);
      this.btnCreateDb.Name = "btnCreateDb";
      this.btnCreateDb.Size = new System.Drawing.Size(200, 35);
      this.btnCreateDb.TabIndex = 3;
      this.btnCreateDb.Text = "DB作成";
      this.btnCreateDb.UseVisualStyleBackColor = true;
      this.btnCreateDb.Click += new System.EventHandler(this.btnCreateDb_Click);
      //
      // btnSearch
      //
      this.btnSearch.Location = new System.Drawing.Point(20, 200);
      this.btnSearch.Name = "btnSearch";
      this.btnSearch.Size = new System.Drawing.Size(200, 35);
      this.btnSearch.TabIndex = 4;
      this.btnSearch.Text = "検索実行";
      this.btnSearch.UseVisualStyleBackColor = true;
      this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
      //
      // btnCreatePpt
      //
      this.btnCreatePpt.Location = new System.Drawing.Point(20, 245);
      this.btnCreatePpt.Name = "btnCreatePpt";
      this.btnCreatePpt.Size = new System.Drawing.Size(200, 35);
      this.btnCreatePpt.TabIndex = 5;
      this.btnCreatePpt.Text = "パワポ作成";
      this.btnCreatePpt.UseVisualStyleBackColor = true;
      this.btnCreatePpt.Click += new System.EventHandler(this.btnCreatePpt_Click);
      //
      // Form1
      //
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(240, 290);
      this.Controls.Add(this.btnReadConf);
      this.Controls.Add(this.btnGetFields);
      this.Controls.Add(this.btnGetRecords);
      this.Controls.Add(this.btnCreateDb);
      this.Controls.Add(this.btnSearch);
      this.Controls.Add(this.btnCreatePpt);
      this.Name = "Form1";
      this.Text = "kintone2pptx2";
      this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.Button btnReadConf;
    private System.Windows.Forms.Button btnGetFields;
    private System.Windows.Forms.Button btnGetRecords;
    private System.Windows.Forms.Button btnCreateDb;
    private System.Windows.Forms.Button btnSearch;
    private System.Windows.Forms.Button btnCreatePpt;
  }
}
