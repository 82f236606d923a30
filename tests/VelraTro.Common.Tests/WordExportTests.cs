/*
 * Builds a .docx with a header, a footer and body paragraphs holding ${...} placeholders, some of
 * them split across runs, and fills it through a WordExport<Model> subclass. The result is
 * reopened read-only from its bytes for checking. Placeholders are filled in the body, header and
 * footer, a format after the comma is applied, and unknown names become empty. The [ImageUrl]
 * property turns into pictures inside runs, each scaled down to fit one of two columns across the
 * page width, while unreadable sources are skipped without stopping the export.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using VelraTro.Common.Office;
using A = DocumentFormat.OpenXml.Drawing;

namespace VelraTro.Common.Tests;

public class WordExportTests
{
    public class Model
    {
        public string Name { get; set; }
        public DateTime Born { get; set; }
        /// <summary>
        /// Marks Photos as a picture source; the tests give it a list of paths or a JSON array
        /// string of paths and URLs.
        /// </summary>
        [ImageUrl] public object Photos { get; set; }
    }

    class Export(string path) : WordExport<Model>(path)
    {
        /// <summary>
        /// Two pictures per row across the page, which sets the width limit used below.
        /// </summary>
        public override int PageImageColumns => 2;
    }

    // A4 width 11906 twips less 1000 + 1000 margins, in EMU, over two columns
    const long Limit = (11906 - 2000) * 635L / 2;

    /// <summary>
    /// A solid PNG of the given pixel size.
    /// </summary>
    static byte[] Png(int w, int h)
    {
        using var b = new SKBitmap(w, h);
        b.Erase(SKColors.Teal);
        using var i = SKImage.FromBitmap(b);
        return i.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// One run per string, so a placeholder can be split across runs.
    /// </summary>
    static Paragraph P(params string[] texts) => new(texts.Select(t => new Run(new Text(t))));

    static async Task<WordprocessingDocument> FillAsync(Model model)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.docx");
        using (var d = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var mp = d.AddMainDocumentPart();
            var hp = mp.AddNewPart<HeaderPart>();
            hp.Header = new Header(P("H ${Name}"));
            var fp = mp.AddNewPart<FooterPart>();
            fp.Footer = new Footer(P("F ${ Born, yyyy-MM-dd }"));
            // The paragraphs are a split placeholder, an unknown one, a split picture placeholder,
            // a bold label followed by a tab and a placeholder, and a closing line.
            mp.Document = new Document(new Body(P("Name: ${Na", "me}!"), P("[${Missing}]"), P("${Na", "me}: ${Pho", "tos}."),
                new Paragraph(new Run(new RunProperties(new Bold()), new Text("Name:")), new Run(new TabChar(), new Text("${Name}"))), P("End ${Name}"),
                new SectionProperties(
                    new HeaderReference { Type = HeaderFooterValues.Default, Id = mp.GetIdOfPart(hp) },
                    new FooterReference { Type = HeaderFooterValues.Default, Id = mp.GetIdOfPart(fp) },
                    new PageSize { Width = 11906, Height = 16838 },
                    new PageMargin { Top = 1440, Bottom = 1440, Left = 1000, Right = 1000, Header = 720, Footer = 720, Gutter = 0 })));
        }
        using var e = new Export(path);
        await e.WriteAsync(model);
        // Opens a copy of the exported bytes read-only, so the export can be disposed.
        return WordprocessingDocument.Open(new MemoryStream(e.ToArray()), false);
    }

    static void AssertPictures(WordprocessingDocument doc, params (int W, int H)[] sizes)
    {
        // The filled document must have no schema errors.
        Assert.DoesNotContain(new OpenXmlValidator(FileFormatVersions.Microsoft365).Validate(doc), e => e.ErrorType == ValidationErrorType.Schema);
        var mp = doc.MainDocumentPart!;
        var drawings = mp.Document.Body!.Descendants<Drawing>().ToList();
        Assert.Equal(sizes.Length, drawings.Count);
        for (int i = 0; i < sizes.Length; i++)
        {
            var (w, h) = sizes[i];
            // Each drawing must sit directly inside a run.
            Assert.IsType<Run>(drawings[i].Parent);
            // The embedded image keeps its original pixel size.
            var part = mp.GetPartById(drawings[i].Descendants<A.Blip>().Single().Embed!);
            using (var bmp = SKBitmap.Decode(part.GetStream()))
                Assert.Equal((w, h), (bmp.Width, bmp.Height));
            // 9525 EMU is one pixel at 96 dpi, and Limit is 9906 × 635 / 2 = 3,145,155 EMU. A 2000
            // px width is 19,050,000 EMU, so s ≈ 0.1651; 96 × 48 fits, so s = 1.
            double s = Math.Min(1, Math.Min(Limit / (w * 9525.0), Limit / (h * 9525.0)));
            var ext = drawings[i].Inline!.Extent!;
            // One EMU of slack allows for rounding down.
            Assert.InRange(ext.Cx!.Value, w * 9525 * s - 1, w * 9525 * s);
            Assert.InRange(ext.Cy!.Value, h * 9525 * s - 1, h * 9525 * s);
        }
    }

    [Fact]
    public async Task FillsTextEverywhereAndLocalPicturesInRuns()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var files = new[] { (2000, 500), (96, 48) }.Select(s =>
        {
            var f = Path.Combine(dir, $"{s.Item1}.png");
            File.WriteAllBytes(f, Png(s.Item1, s.Item2));
            return f;
        }).ToList();
        var born = new DateTime(1990, 7, 3);

        using var doc = await FillAsync(new Model { Name = "Ann", Born = born, Photos = files });

        var mp = doc.MainDocumentPart!;
        var texts = mp.Document.Body!.Elements<Paragraph>().Select(p => p.InnerText).ToList();
        // The unknown placeholder and the picture placeholder leave no text, and a paragraph whose
        // text is one space follows the picture placeholder's paragraph. The tab adds no text, so
        // the label paragraph reads "Name:Ann".
        Assert.Equal(["Name: Ann!", "[]", "Ann: .", " ", "Name:Ann", "End Ann"], texts);
        var runs = mp.Document.Body!.Elements<Paragraph>().ElementAt(4).Elements<Run>().ToList();
        // The bold run and the tab survive filling.
        Assert.True(runs[0].RunProperties!.Bold != null && runs[1].GetFirstChild<TabChar>() != null);
        Assert.Equal("H Ann", mp.HeaderParts.Single().Header.InnerText);
        Assert.Equal("F " + born.ToString("yyyy-MM-dd"), mp.FooterParts.Single().Footer.InnerText);
        AssertPictures(doc, (2000, 500), (96, 48));
    }

    [Fact]
    public async Task EmbedsServedPicturesAndSkipsUnreadableUrls()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        await using var app = builder.Build();
        app.Urls.Add("http://127.0.0.1:0");
        app.MapGet("/pic/{w:int}x{h:int}", (int w, int h) => Results.Bytes(Png(w, h), "image/png"));
        // Serves a PNG under a generic content type, with a URL ending in .png.
        app.MapGet("/raw/{w:int}x{h:int}.png", (int w, int h) => Results.Bytes(Png(w, h), "application/octet-stream"));
        await app.StartAsync();
        // The address the server actually bound.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var missing = Path.Combine(Directory.CreateTempSubdirectory().FullName, "none.png");
        var photos = Newtonsoft.Json.JsonConvert.SerializeObject(new[]
            { $"{url}/pic/100x1000", $"{url}/pic/none", $"{url}/raw/200x100.png", missing, "http://[bad" });

        using var doc = await FillAsync(new Model { Name = "Bo", Born = DateTime.Today, Photos = photos });

        // 100 × 1000 is scaled by 3,145,155 / 9,525,000 ≈ 0.330, while 200 × 100 fits at full
        // size.
        AssertPictures(doc, (100, 1000), (200, 100));
        // The last paragraph is still filled after the skipped sources.
        Assert.Equal("End Bo", doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Last().InnerText);
    }
}
