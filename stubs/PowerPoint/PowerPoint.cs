// PowerPoint の相互運用アセンブリ (Microsoft.Office.Interop.PowerPoint) の代わり (stand-in)。
// PowerPoint (COM で動かすホストプログラム) はここでは動かないため、kintone2pptx_lib.ReplaceText が
// 呼ぶメンバーだけを持ち、DocumentFormat.OpenXml で .pptx ファイルそのものを読み書きする。
namespace Microsoft.Office.Core
{
  public enum MsoTriState { msoFalse = 0, msoTrue = -1 }
}

namespace Microsoft.Office.Interop.PowerPoint
{
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using DocumentFormat.OpenXml;
  using DocumentFormat.OpenXml.Packaging;
  using Microsoft.Office.Core;
  using A = DocumentFormat.OpenXml.Drawing;
  using P = DocumentFormat.OpenXml.Presentation;

  public enum PpSaveAsFileType { ppSaveAsDefault = 11 }

  public class Application
  {
    public Presentations Presentations { get; } = new Presentations();

    /// <summary>
    /// Quit does nothing in this stub; in PowerPoint it closes the application.
    /// </summary>
    public void Quit() { }
  }

  public class ApplicationClass : Application { }

  public class Presentations
  {
    // ファイルはメモリに読み込んで編集するので、開いたファイル (テンプレート) そのものは変わらない
    public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
    {
      // ReadOnly, Untitled and WithWindow are ignored here and no window is shown, unlike
      // PowerPoint, which honours these arguments.
      var stream = new MemoryStream();
      var bytes = File.ReadAllBytes(Presentation.LocalPath(FileName));
      stream.Write(bytes, 0, bytes.Length);
      return new Presentation(stream);
    }
  }

  public class Presentation
  {
    private readonly MemoryStream stream;
    private readonly PresentationDocument document;

    internal Presentation(MemoryStream stream)
    {
      this.stream = stream;
      document = PresentationDocument.Open(stream, true);
    }

    // PowerPoint は Windows のパスを受け取るので、\ 区切りのパスもこの機械の区切りにして開く
    internal static string LocalPath(string path)
    {
      return path.Replace('\\', Path.DirectorySeparatorChar);
    }

    public Slides Slides => new Slides(document.PresentationPart);

    public void SaveAs(string FileName, PpSaveAsFileType FileFormat)
    {
      // FileFormat is ignored: the in-memory package is saved and cloned to the path as it is,
      // whereas PowerPoint chooses the written format from this argument.
      document.Save();
      using (var copy = (PresentationDocument)document.Clone(LocalPath(FileName))) { }
    }

    public void Close()
    {
      document.Dispose();
      stream.Dispose();
    }
  }

  public class Slides
  {
    private readonly PresentationPart part;

    internal Slides(PresentationPart part)
    {
      this.part = part;
    }

    // 1 から数えるスライド番号
    public Slide this[int index]
    {
      get
      {
        var id = part.Presentation.SlideIdList.Elements<P.SlideId>().ElementAt(index - 1);
        return new Slide((SlidePart)part.GetPartById(id.RelationshipId));
      }
    }
  }

  public class Slide
  {
    private readonly SlidePart part;

    internal Slide(SlidePart part)
    {
      this.part = part;
    }

    // シェイプツリーの図形、グラフィックフレーム (表など)、画像、グループ
    public IEnumerable<Shape> Shapes => part.Slide.CommonSlideData.ShapeTree.Elements()
      .Where(e => e is P.Shape || e is P.GraphicFrame || e is P.Picture || e is P.GroupShape || e is P.ConnectionShape)
      .Select(e => new Shape(e)).ToList();
  }

  public class Shape
  {
    private readonly OpenXmlElement element;

    internal Shape(OpenXmlElement element)
    {
      this.element = element;
    }

    public string Name => element.Descendants<P.NonVisualDrawingProperties>().Select(p => p.Name?.Value).FirstOrDefault();

    public MsoTriState HasTable => element.Descendants<A.Table>().Any() ? MsoTriState.msoTrue : MsoTriState.msoFalse;

    public Table Table => new Table(element.Descendants<A.Table>().First());

    public TextFrame TextFrame => new TextFrame(element.Elements().First(e => e.LocalName == "txBody"));
  }

  public class Table
  {
    private readonly A.Table table;

    internal Table(A.Table table)
    {
      this.table = table;
    }

    public IReadOnlyCollection<A.TableRow> Rows => table.Elements<A.TableRow>().ToList();

    public IReadOnlyCollection<A.GridColumn> Columns => table.TableGrid.Elements<A.GridColumn>().ToList();

    // 1 から数える行と列
    public Cell Cell(int Row, int Column)
    {
      return new Cell(new Shape(table.Elements<A.TableRow>().ElementAt(Row - 1).Elements<A.TableCell>().ElementAt(Column - 1)));
    }
  }

  public class Cell
  {
    internal Cell(Shape shape)
    {
      Shape = shape;
    }

    public Shape Shape { get; }
  }

  public class TextFrame
  {
    internal TextFrame(OpenXmlElement body)
    {
      TextRange = new TextRange(body);
    }

    public TextRange TextRange { get; }
  }

  public class TextRange
  {
    private readonly OpenXmlElement body;

    internal TextRange(OpenXmlElement body)
    {
      this.body = body;
    }

    // 段落は PowerPoint と同じく \r で区切る
    public string Text
    {
      get
      {
        return string.Join("\r", body.Elements<A.Paragraph>().Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text))));
      }
      set
      {
        // 最初の段落の最初のランに書き、ほかの段落とランは消す (書式は最初の段落とランのものが残る)
        var paragraphs = body.Elements<A.Paragraph>().ToList();
        var first = paragraphs.FirstOrDefault() ?? body.AppendChild(new A.Paragraph());
        paragraphs.Skip(1).ToList().ForEach(p => p.Remove());
        var runs = first.Elements().Where(e => e is A.Run || e is A.Break || e is A.Field).ToList();
        var run = runs.OfType<A.Run>().FirstOrDefault() ?? first.InsertAfter(new A.Run(), first.ParagraphProperties);
        runs.Where(e => e != run).ToList().ForEach(e => e.Remove());
        (run.Text ?? run.AppendChild(new A.Text())).Text = value;
      }
    }
  }
}
