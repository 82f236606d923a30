/*
 * Fills a Word template with values from a model object: each ${key} or ${key,format} placeholder
 * found in the paragraphs of the body, the headers and the footers is replaced by the matching
 * model value. Properties marked with ImageUrlAttribute become inline pictures, placed in a new
 * paragraph directly after the placeholder's paragraph. The constructor copies the template into a
 * private memory stream, and WriteAsync opens that stream as an editable package. WriteAsync
 * passes each paragraph set to ReplacePlaceholdersInParagraphsAsync, which hands each found value
 * to GetValueAsync. Picture values are loaded from a local file or a web request, decoded with
 * SkiaSharp, fitted to the page's usable area and an optional grid and EMU caps, and then added as
 * an image part plus a Drawing. ToArray returns the edited bytes once WriteAsync has completed,
 * and Dispose releases the stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using Drawing = DocumentFormat.OpenXml.Wordprocessing.Drawing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using Microsoft.AspNetCore.Routing;
using System.Net.Http.Json;

namespace VelraTro.Common.Office
{
    /// <summary>
    /// Word 文档导出类
    /// </summary>
    /// <typeparam name="TModel">数据模型类型</typeparam>
    public abstract partial class WordExport<TModel> : IDisposable
    {
        /// <summary>
        /// In-memory copy of the template; WriteAsync edits the package inside it and ToArray reads
        /// it back, so the file on disk is only ever read.
        /// </summary>
        private readonly MemoryStream _stream = null;
        /// <summary>
        /// The model type, kept so IsImageUrlProperty can look up a property and its
        /// ImageUrlAttribute by placeholder key.
        /// </summary>
        private readonly Type _type = null;

        /// <summary>
        /// 占位符匹配模式
        /// </summary>
        private const string pattern = @"\$\s*\{\s*(?<key>\w+?)\s*(,\s*(?<format>\S+?))?\s*\}";

        /// <summary>
        /// 图片分页的行数
        /// </summary>
        public virtual int PageImageRows { get; }

        /// <summary>
        /// 图片分页的列数
        /// </summary>
        public virtual int PageImageColumns { get; }

        /// <summary>
        /// 图片最大宽度（EMU单位）
        /// </summary>
        public virtual long? MaxImageWidthEmu { get; } = null;

        /// <summary>
        /// 图片最大高度（EMU单位）
        /// </summary>
        public virtual long? MaxImageHeightEmu { get; } = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="templatePath">模板文件路径</param>
        /// <exception cref="ArgumentNullException">模板路径为空时抛出</exception>
        /// <exception cref="FileNotFoundException">模板文件不存在时抛出</exception>
        public WordExport(string templatePath)
        {
            // A null, empty or blank path is rejected before any file access.
            if (string.IsNullOrWhiteSpace(templatePath)) throw new ArgumentNullException(nameof(templatePath));

            _type = typeof(TModel);

            FileInfo fileInfo = new FileInfo(templatePath);
            if (fileInfo.Exists)
            {
                _stream = new MemoryStream();

                using (FileStream fileStream = fileInfo.OpenRead())
                {
                    // The whole template is copied so the FileStream can be closed at once and
                    // every later edit stays in memory.
                    fileStream.CopyTo(_stream);
                }

                // The copy leaves the position at the end, so it is rewound before the package is
                // opened.
                _stream.Position = 0;
            }
            else throw new FileNotFoundException("Template file not found.", templatePath);
        }

        /// <summary>
        /// 异步写入数据到 Word 文档
        /// </summary>
        /// <param name="model">数据模型</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步任务</returns>
        public virtual async Task WriteAsync(TModel model, CancellationToken cancellationToken = default)
        {
            // The body, then each header, then each footer are processed with the same value
            // dictionary, and any image parts that pictures need are added to mainPart in all
            // three cases.
            if (_stream is not null)
            {
                // The edits reach _stream through Save and AutoSave, so ToArray reflects them once
                // this call has completed.
                using (WordprocessingDocument document = WordprocessingDocument.Open(_stream, true, new OpenSettings { AutoSave = true }))
                {
                    MainDocumentPart mainPart = document.MainDocumentPart;
                    Body body = mainPart.Document.Body;
                    // RouteValueDictionary reads the model's public properties into a
                    // case-insensitive name-to-value map, and a key that names no property gets no
                    // value. Picture handling, though, finds the property through
                    // Type.GetProperty, which needs the property's exact case in the placeholder.
                    var values = new RouteValueDictionary(model);

                    // 处理主文档内容
                    var paragraphs = body.Descendants<Paragraph>().ToArray();
                    // The paragraph array is built before any replacement, so the picture
                    // paragraphs inserted during this call are not scanned again.
                    await ReplacePlaceholdersInParagraphsAsync(paragraphs, values, mainPart, cancellationToken).ConfigureAwait(false);

                    // 处理页眉
                    if (mainPart?.HeaderParts is not null)
                    {
                        foreach (var headerPart in mainPart.HeaderParts)
                        {
                            if (headerPart?.Header is not null)
                            {
                                // As in the body, nested paragraphs such as those inside tables
                                // are found as well.
                                var headerParagraphs = headerPart.Header.Descendants<Paragraph>().ToArray();
                                // mainPart, not headerPart, receives the image parts for pictures
                                // placed in a header.
                                await ReplacePlaceholdersInParagraphsAsync(headerParagraphs, values, mainPart, cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }

                    // 处理页脚
                    if (mainPart?.FooterParts is not null)
                    {
                        foreach (var footerPart in mainPart.FooterParts)
                        {
                            if (footerPart?.Footer is not null)
                            {
                                var footerParagraphs = footerPart.Footer.Descendants<Paragraph>().ToArray();
                                await ReplacePlaceholdersInParagraphsAsync(footerParagraphs, values, mainPart, cancellationToken).ConfigureAwait(false);
                            }
                        }
                    }

                    // Writes the changed parts into _stream before the document is disposed at the
                    // end of this block.
                    document.Save();
                }
            }
        }

        /// <summary>
        /// 替换段落中的占位符
        /// </summary>
        /// <param name="paragraphs">段落集合</param>
        /// <param name="values">数据值字典</param>
        /// <param name="mainPart">主文档部分</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步任务</returns>
        protected virtual async Task ReplacePlaceholdersInParagraphsAsync(
            IEnumerable<Paragraph> paragraphs, RouteValueDictionary values, 
            MainDocumentPart mainPart, CancellationToken cancellationToken = default)
        {
            // The pattern takes a word-character key and an optional comma-separated format that
            // contains no spaces, and it allows spaces around each piece. For example, "${ Date ,
            // yyyy-MM-dd }" gives key Date and format yyyy-MM-dd, and "${Name}" gives key Name
            // with an empty format. Matching runs on a paragraph's joined text, so a placeholder
            // that Word split across several runs is still found.
            Regex regex = new Regex(pattern, RegexOptions.Compiled);

            foreach (var paragraph in paragraphs)
            {
                // These are all Text nodes of the paragraph in document order, including those in
                // nested runs; the offsets below count against their joined contents.
                var paragraphBody = paragraph.Descendants<Text>().ToList();
                // Paragraphs without text, such as empty lines or picture-only paragraphs, are
                // skipped.
                if (paragraphBody.Count == 0) continue;

                // 拼接段落文本
                var textBuilder = new StringBuilder();
                foreach (var text in paragraphBody)
                {
                    // A null Text counts as empty, matching how the replacement loop below
                    // measures each node.
                    textBuilder.Append(text.Text ?? string.Empty);
                }

                string combinedText = textBuilder.ToString();
                var matches = regex.Matches(combinedText);
                if (matches.Count == 0) continue;

                // 按位置倒序处理替换（避免索引错乱）
                var matchList = matches.Cast<Match>()
                    .OrderByDescending(m => m.Index)
                    .ToList();

                // Going from the last match to the first keeps earlier match indexes valid, since
                // each replacement only changes text at or after its own start. It also sets the
                // order of picture paragraphs: each one goes directly after the original, so the
                // paragraph for the first placeholder, handled last, ends up first.
                foreach (var match in matchList)
                {
                    string placeholderKey = match.Groups["key"].Value;
                    string format = match.Groups["format"].Value;
                    // This is the matched text including braces and inner spaces, such as "${
                    // Photo }", which the picture path looks for in its cloned paragraph.
                    string placeholder = match.Value;

                    // A missing key leaves value null, and a null value, whether found or not,
                    // removes the placeholder without calling GetValueAsync.
                    values.TryGetValue(placeholderKey, out object value);

                    // GetValueAsync runs before this match's text is changed, so for a picture the
                    // cloned paragraph still contains this placeholder.
                    string replaceValue = value is not null
                        ? await GetValueAsync(mainPart, paragraph, placeholder, placeholderKey, value, format, values, cancellationToken)
                        : String.Empty;

                    // 替换文本中的占位符: the text node where it starts takes the value and the
                    // others it spans lose their part, so runs, tabs, breaks and formatting stay.
                    int offset = 0;
                    foreach (var text in paragraphBody)
                    {
                        string content = text.Text ?? string.Empty;
                        // from and to are the match bounds shifted into this node and clipped to
                        // its length. For example, nodes "Hello ${Na" and "me}!" join to "Hello
                        // ${Name}!", with a match at 6 of length 7. The first node gets range
                        // 6..10 and becomes "Hello Bob" for the value Bob. The second node, at
                        // offset 10, gets range 0..3 and becomes "!".
                        int from = Math.Max(match.Index - offset, 0), to = Math.Min(match.Index + match.Length - offset, content.Length);
                        if (from < to)
                        {
                            text.Text = content.Remove(from, to - from).Insert(from, offset <= match.Index ? replaceValue : string.Empty);
                        }
                        // Offsets add up the lengths as they were before this edit. Because
                        // matches never overlap and run from last to first, the text in front of
                        // each remaining match still lines up with combinedText.
                        offset += content.Length;
                    }
                }
            }
        }

        /// <summary>
        /// 获取替换值
        /// </summary>
        /// <param name="documentPart">主文档部分</param>
        /// <param name="paragraph">段落</param>
        /// <param name="oldValue">原始值</param>
        /// <param name="key">键名</param>
        /// <param name="value">替换值</param>
        /// <param name="format">格式化字符串</param>
        /// <param name="values">完整的值字典</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>格式化后的替换值</returns>
        protected virtual async Task<string> GetValueAsync(
            MainDocumentPart documentPart, Paragraph paragraph, string oldValue, 
            string key, object value, string format, RouteValueDictionary values, 
            CancellationToken cancellationToken = default)
        {
            // 检查是否为图片URL属性
            if (IsImageUrlProperty(key, out ImageUrlAttribute imageAttribute))
            {
                // Properties carrying ImageUrlAttribute take the picture path, which adds a
                // paragraph, ignores the format part and returns an empty string; all other values
                // are formatted by GetPrivateValue with the placeholder's format.
                return await HandleImageUrlReplacementAsync(documentPart, paragraph, oldValue, value, imageAttribute, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // 处理普通文本替换
                return GetPrivateValue(documentPart, paragraph, oldValue, value, format);
            }
        }

        /// <summary>
        /// 获取Word绘图对象
        /// </summary>
        /// <param name="documentPart">主文档部分</param>
        /// <param name="uri">图片URI</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>Word绘图对象</returns>
        protected virtual async Task<Drawing> GetDrawingAsync(MainDocumentPart documentPart, Uri uri, CancellationToken cancellationToken = default)
        {
            // 获取完整的图片信息
            WordImage wordImage = await GetWordImageAsync(uri, cancellationToken).ConfigureAwait(false);

            // A null stream means no picture: the load failed, the content type was not an image,
            // or the data could not be decoded. In that case null is returned and nothing is added
            // to the package.
            if (wordImage?.Stream is null) return null;

            // 添加图片部分
            var imagePart = documentPart.AddImagePart(wordImage.ContentType);

            // 加载图片数据
            using (var stream = wordImage.Stream)
            {
                stream.Position = 0; // 确保从开始位置读取
                // FeedData copies the bytes into the part, and the using block then disposes the
                // WordImage stream, so later steps use only its Size and Resolution.
                imagePart.FeedData(stream);
            }

            // This id ties the part to the Blip below through its Embed attribute.
            var relationshipId = documentPart.GetIdOfPart(imagePart);

            // 如果没有获取到关系ID，则使用默认ID
            if (string.IsNullOrWhiteSpace(relationshipId)) 
            {
                // For example, with three image parts the id becomes rId4 and the part is related
                // under that id.
                relationshipId = "rId" + (documentPart.ImageParts.Count() + 1);
                documentPart.AddPart(imagePart, relationshipId);
            }

            // 计算实际显示尺寸
            var extent = GetImageExtent(wordImage, documentPart);
            

            // This builds an inline picture. The Extent sizes its place in the text line, the Blip
            // embeds the image part by relationship id, and Stretch with FillRectangle draws the
            // whole image into the box whose Extents repeat the same size.
            var drawing = new Drawing(
                new DW.Inline(
                    extent, // 使用计算出的尺寸
                    new DW.DocProperties
                    {
                        Id = 1U,
                        Name = $"Picture_{Guid.NewGuid():N}"
                    },
                    new DW.NonVisualGraphicFrameDrawingProperties(
                        new A.GraphicFrameLocks { NoChangeAspect = true }),
                    new A.Graphic(
                        new A.GraphicData(
                            new PIC.Picture(
                                new PIC.NonVisualPictureProperties(
                                    new PIC.NonVisualDrawingProperties
                                    {
                                        Id = 0U,
                                        Name = System.IO.Path.GetFileName(uri.AbsolutePath),
                                        Description = "Image"
                                    },
                                    new PIC.NonVisualPictureDrawingProperties()),
                                new PIC.BlipFill(
                                    new A.Blip { Embed = relationshipId },
                                    new A.Stretch(new A.FillRectangle())),
                                new PIC.ShapeProperties(
                                    new A.Transform2D(
                                        new A.Offset { X = 0L, Y = 0L },
                                        new A.Extents
                                        {
                                            Cx = extent.Cx,
                                            Cy = extent.Cy
                                        }),
                                    new A.PresetGeometry(new A.AdjustValueList())
                                    {
                                        Preset = A.ShapeTypeValues.Rectangle
                                    }))
                            )
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" //正确的图形类型URI
                        }))
                {
                    // The inline picture has no extra distance from the surrounding text on any
                    // side.
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U,
                    EditId = "50D07946"
                });

            return drawing;
        }

        /// <summary>
        /// 根据Word规格计算图片显示尺寸（支持多张图片排列）
        /// </summary>
        /// <param name="wordImage">Word图片对象</param>
        /// <param name="mainPart">主文档部分</param>
        /// <returns>图片显示尺寸</returns>
        protected virtual DW.Extent GetImageExtent(WordImage wordImage, MainDocumentPart mainPart)
        {
            // Turns the pixel size into EMU at the image's DPI, then shrinks it, keeping the
            // aspect ratio, to fit one cell of a grid. The cell is the usable page width divided
            // by PageImageColumns, and its height limit equals that width unless there is more
            // than one row or MaxImageHeightEmu is set. Images smaller than their cell keep their
            // natural size, and none is enlarged.
            if (wordImage is null) throw new ArgumentNullException(nameof(wordImage));
            if (mainPart is null) throw new ArgumentNullException(nameof(mainPart));
            if (wordImage.Size.Width <= 0 || wordImage.Size.Height <= 0)
                throw new ArgumentException("图片尺寸必须大于0", nameof(wordImage));
            if (wordImage.Resolution.Width <= 0 || wordImage.Resolution.Height <= 0)
                throw new ArgumentException("图片分辨率必须大于0", nameof(wordImage));

            // 获取图片的DPI信息
            double horizontalDpi = wordImage.Resolution.Width;
            double verticalDpi = wordImage.Resolution.Height;

            // 计算原始尺寸（以EMU为单位）
            // 1英寸 = 914400 EMU
            double originalWidthEmu = wordImage.Size.Width * 914400.0 / horizontalDpi;
            // For example, 1920 x 1080 pixels at 96 DPI give 18288000 x 10287000 EMU, which is
            // 9525 EMU per pixel.
            double originalHeightEmu = wordImage.Size.Height * 914400.0 / verticalDpi;

            double displayWidth = originalWidthEmu;
            double displayHeight = originalHeightEmu;

            // 使用类属性作为最大尺寸限制
            var maxWidthEmu = this.MaxImageWidthEmu;
            var maxHeightEmu = this.MaxImageHeightEmu;

            // 获取页面可用尺寸（单位：EMU）
            var availableSizeEmu = GetAvailableSizeEmu(mainPart);

            // 计算多图排列下的可用空间
            int imagesPerRow = Math.Max(PageImageColumns, 1); // 避免除零
            // This is integer division. With the default usable Letter width of 5943600 EMU and
            // two columns, each image may be 2971800 EMU wide.
            var availableWidthEmu = availableSizeEmu.Width / imagesPerRow;

            // 如果设置了类的最大宽度，则取两者中较小的值
            if (maxWidthEmu is not null && maxWidthEmu > 0)
            {
                // A null or non-positive MaxImageWidthEmu leaves the cell width as it is.
                availableWidthEmu = Math.Min(availableWidthEmu, maxWidthEmu.Value);
            }

            int imagesPerColumn = Math.Max(this.PageImageRows, 1); // 避免除零

            // 默认以可用宽度作为高度限制
            var availableHeightEmu = availableWidthEmu;

            // 多行排列或设置了类的最大高度时，按行数平分页面高度
            if (imagesPerColumn > 1 || (maxHeightEmu is not null && maxHeightEmu > 0))
            {
                // For example, a usable height of 7948930 EMU and two rows allow 3974465 EMU per
                // image.
                availableHeightEmu = availableSizeEmu.Height / imagesPerColumn;

                // 如果设置了类的最大高度，则取两者中较小的值
                if (maxHeightEmu is not null && maxHeightEmu > 0)
                {
                    availableHeightEmu = Math.Min(availableHeightEmu, maxHeightEmu.Value);
                }
            }

            // 如果原始尺寸超过可用空间，按比例缩小
            if (displayWidth > availableWidthEmu)
            {
                // Width is fitted first, and the height is scaled by the same ratio. In the 1920 x
                // 1080 example on a 5943600-EMU cell, the ratio is 0.325 and the height becomes
                // 3343275 EMU.
                double ratio = availableWidthEmu / displayWidth;
                displayWidth = availableWidthEmu;
                displayHeight = displayHeight * ratio;
            }

            // This check uses the already shrunk height, so an image that is still too tall is
            // scaled again and ends within both limits.
            if (displayHeight > availableHeightEmu)
            {
                double ratio = availableHeightEmu / displayHeight;
                displayHeight = availableHeightEmu;
                displayWidth = displayWidth * ratio;
            }

            // The cast drops any fraction of an EMU.
            return new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent
            {
                Cx = (long)displayWidth,
                Cy = (long)displayHeight
            };
        }

        /// <summary>
        /// 从 URI 加载图片文件
        /// </summary>
        /// <param name="uri">图片URI</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>WordImage对象</returns>
        protected virtual async Task<WordImage> GetWordImageAsync(Uri uri, CancellationToken cancellationToken = default)
        {
            // Fills a WordImage from a local file or a web response, then decodes the data with
            // SkiaSharp to read its pixel size. On any path that yields no image data, the result
            // has a null Stream and a default Size.
            WordImage result = new WordImage();

            // Only a file URI on the local machine whose file exists is read from disk; every
            // other URI, including a missing local file, goes to the web request branch.
            if (uri.IsFile && uri.IsLoopback && File.Exists(uri.LocalPath))
            {
                // The content type comes from the path; a file whose type does not start with
                // image/ is not opened, so Stream stays null.
                result.ContentType = uri.LocalPath.ContentType();
                result.Extension = Path.GetExtension(uri.LocalPath);

                if (result.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    // The WordImage owns this stream. GetDrawingAsync disposes it after FeedData,
                    // or the code below disposes it if decoding fails.
                    result.Stream = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read);
                }
            }
            else
            {
                // A new HttpClient is created per image, and network errors or cancellation raised
                // here pass to the caller.
                using (HttpClient httpClient = new HttpClient())
                {
                    using (HttpResponseMessage responseMessage = await httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false))
                    {
                        // A non-success status leaves the result without a stream, so no picture
                        // is inserted.
                        if (responseMessage.IsSuccessStatusCode)
                        {
                            result.ContentType = responseMessage.Content.Headers.ContentType?.MediaType ?? string.Empty;
                            // A missing or non-image media type falls back to the type derived
                            // from the URL text.
                            if (!result.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                            {
                                result.ContentType = uri.ToString().ContentType();
                            }

                            // The extension follows the final content type, not the URL.
                            result.Extension = result.ContentType.ExtensionByMineType();

                            // If there is still no image type after the fallback, nothing is
                            // downloaded into the result.
                            if (result.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                            {
                                var memoryStream = new MemoryStream();
                                using (var stream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false))
                                {
                                    // The body is buffered fully in memory, because the response
                                    // stream is disposed with the response when these using blocks
                                    // end.
                                    stream.CopyTo(memoryStream);
                                }

                                result.Stream = memoryStream;
                            }
                        }
                    }
                }
            }

            // This runs for both sources. Decoding reads a separate copy, so the stream passed to
            // GetDrawingAsync is not consumed.
            if (result.Stream != null)
            {
                using (var tempStream = new MemoryStream())
                {
                    result.Stream.Seek(0, System.IO.SeekOrigin.Begin);
                    await result.Stream.CopyToAsync(tempStream, cancellationToken).ConfigureAwait(false);
                    // The stream is rewound after the copy so the caller reads it from its first
                    // byte.
                    result.Stream.Seek(0, System.IO.SeekOrigin.Begin);
                    tempStream.Seek(0, System.IO.SeekOrigin.Begin);

                    // SKBitmap.Decode returns null for data it cannot read, which is handled
                    // below.
                    using (var skBitmap = SkiaSharp.SKBitmap.Decode(tempStream))
                    {
                        if (skBitmap is null)
                        {
                            // Data that cannot be decoded is no picture: its stream is released and none is inserted.
                            result.Stream.Dispose();
                            result.Stream = null;
                            // The result is returned with ContentType and Extension set but no
                            // Stream, which GetDrawingAsync treats as no picture.
                            return result;
                        }

                        // Only the pixel dimensions come from the decoded bitmap; the resolution
                        // below is fixed rather than read from the file, so GetImageExtent always
                        // converts at 9525 EMU per pixel.
                        result.Size = new System.Drawing.Size(skBitmap.Width, skBitmap.Height);

                        // Word 文档默认分辨率为 96 DPI
                        result.Resolution = new System.Drawing.SizeF(96, 96);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 获取内部流对象
        /// </summary>
        protected Stream Stream => _stream;

        /// <summary>
        /// 转换为字节数组
        /// </summary>
        /// <returns>字节数组</returns>
        /// <remarks>
        /// 适用于需要将文档保存为字节数组的场景，如上传到服务器或进行网络传输。
        /// </remarks>
        public virtual byte[] ToArray()
        {
            // Returns the whole buffer regardless of position. Called before WriteAsync, it yields
            // the unmodified template, and it still works after Dispose because
            // MemoryStream.ToArray is allowed on a closed stream.
            return _stream.ToArray();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public virtual void Dispose()
        {
            if (_stream is not null)
            {
                _stream.Close();
                _stream.Dispose();
            }
        }

        /// <summary>
        /// 获取Word文档页面的可用尺寸
        /// </summary>
        /// <param name="mainPart">主文档部分</param>
        /// <returns>可用尺寸</returns>
        private (long Width, long Height) GetAvailableSizeEmu(MainDocumentPart mainPart)
        {
            // 获取文档的节属性
            var section = mainPart.Document.Body.Descendants<SectionProperties>().FirstOrDefault();

            // Reads the page size and margins, in twips, from the first SectionProperties in the
            // body and returns the area inside the margins in EMU. One inch is subtracted for a
            // header and one for a footer, and without any section the values of
            // DefaultLetterSizeEmu apply.
            if (section is null)
            {
                return DefaultLetterSizeEmu();
            }

            // 页面尺寸（TWIP单位）
            long pageWidthTwips = 12240;  // 默认Letter宽度
            // 12240 x 15840 twips is 8.5 x 11 inches; these values are used when the section has
            // no PageSize or an attribute is missing.
            long pageHeightTwips = 15840; // 默认Letter高度

            // 尝试获取实际页面尺寸
            var pageSize = section.Descendants<PageSize>().FirstOrDefault();
            if (pageSize is not null)
            {
                if (pageSize.Width != null)
                {
                    pageWidthTwips = pageSize.Width.Value;
                }
                if (pageSize.Height != null)
                {
                    pageHeightTwips = pageSize.Height.Value;
                }
            }

            // 页边距（TWIP单位）
            long leftMarginTwips = 1440;  // 默认左边距
            long rightMarginTwips = 1440; // 默认右边距
            long topMarginTwips = 1440;   // 默认上边距
            // Each margin is one inch (1440 twips) unless PageMargin sets it.
            long bottomMarginTwips = 1440; // 默认下边距

            // 尝试获取实际页边距
            var pageMargin = section.Descendants<PageMargin>().FirstOrDefault();
            if (pageMargin is not null)
            {
                if (pageMargin.Left is not null)
                {
                    leftMarginTwips = pageMargin.Left.Value;
                }
                if (pageMargin.Right is not null)
                {
                    rightMarginTwips = pageMargin.Right.Value;
                }
                if (pageMargin.Top is not null)
                {
                    topMarginTwips = pageMargin.Top.Value;
                }
                if (pageMargin.Bottom is not null)
                {
                    bottomMarginTwips = pageMargin.Bottom.Value;
                }
            }

            // 检查页眉页脚是否存在来调整可用高度
            bool hasHeader = section.Descendants<HeaderReference>().Any();
            // Any header or footer reference in the section, whatever its type, reserves one inch
            // (914400 EMU).
            bool hasFooter = section.Descendants<FooterReference>().Any();

            // 计算可用宽度和高度（TWIP）
            long availableWidthTwips = pageWidthTwips - leftMarginTwips - rightMarginTwips;
            // For example, an A4 page of 11906 x 16838 twips with one-inch margins leaves 9026 x
            // 13958 twips.
            long availableHeightTwips = pageHeightTwips - topMarginTwips - bottomMarginTwips;

            // 预留页眉和页脚空间（EMU）
            long headerFooterEmu = (hasHeader ? 914400L : 0L) + (hasFooter ? 914400L : 0L);

            // 转换为EMU (TWIP * 635)
            long availableHeightEmu = availableHeightTwips * 635L - headerFooterEmu;

            // A negative height, caused by large margins plus the header and footer reserve, is
            // clamped to zero.
            if (availableHeightEmu < 0) availableHeightEmu = 0;

            // 1440 twips and 914400 EMU both make one inch, so one twip is 635 EMU. The A4 example
            // gives 5731510 EMU wide and, with a header, 8863330 minus 914400, or 7948930 EMU,
            // high.
            return (availableWidthTwips * 635L, availableHeightEmu);
        }

        /// <summary>
        /// 检查属性是否为图片URL属性
        /// </summary>
        /// <param name="key">键名</param>
        /// <param name="imageAttribute">图片属性特性</param>
        /// <returns>是否为图片URL属性</returns>
        private bool IsImageUrlProperty(string key, out ImageUrlAttribute imageAttribute)
        {
            // Finds a public property of TModel by the exact key, and the attribute may come from
            // an inherited declaration because the lookup searches ancestors.
            Console.WriteLine($"IsImageUrlProperty -> type：[{_type}]， key：[{key}]");

            imageAttribute = null;

            // A key that matches no property yields null here, so that key is handled as plain
            // text.
            PropertyInfo propertyInfo = _type.GetProperty(key);
            imageAttribute = propertyInfo?.GetCustomAttribute<ImageUrlAttribute>(true);

            Console.WriteLine($"IsImageUrlProperty -> imageAttribute：[{imageAttribute}]");

            return imageAttribute != null;
        }

        /// <summary>
        /// 处理图片URL类型的替换
        /// </summary>
        /// <param name="documentPart">主文档部分</param>
        /// <param name="paragraph">段落</param>
        /// <param name="oldValue">原始值</param>
        /// <param name="value">替换值</param>
        /// <param name="attribute">图片属性特性</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>处理后的替换值</returns>
        private async Task<string> HandleImageUrlReplacementAsync(MainDocumentPart documentPart, Paragraph paragraph, string oldValue, object value, ImageUrlAttribute attribute, CancellationToken cancellationToken = default)
        {
            // Builds the picture paragraph from a clone of the placeholder's paragraph and inserts
            // it right after the original, which keeps its text and loses only the placeholder.
            // The paragraph is inserted even when no picture loads.
            Console.WriteLine($"HandleImageUrlReplacement -> oldValue：[{oldValue}]，value：[{value}]");

            // 提取图片URL
            var imageUrls = ExtractImageUrls(value);
            // No URLs, as from a blank string or a value that is neither a string nor a string
            // sequence, simply removes the placeholder.
            if (!imageUrls.Any()) return String.Empty; // 不返回 null, 为了继续替换其他的占位符

            // 生成包含图片的新段落
            var newParagraph = await CreateParagraphWithImagesAsync(documentPart, paragraph, oldValue, imageUrls, cancellationToken).ConfigureAwait(false);

            // 将新段落插入到原段落之后
            paragraph.InsertAfterSelf(newParagraph);

            // 原段落中的占位符替换为空
            return String.Empty;
        }

        /// <summary>
        /// 提取图片URL列表
        /// </summary>
        /// <param name="value">原始值</param>
        /// <returns>图片URL列表</returns>
        private IList<string> ExtractImageUrls(object value)
        {
            // Accepts a single URL string, a JSON array of strings, or a sequence of strings.
            List<string> imageUrls = new List<string>();

            switch (value)
            {
                // 处理字符串值
                case string str when !string.IsNullOrWhiteSpace(str):
                    // 检查是否为JSON数组格式
                    if (str.StartsWith('[') && str.EndsWith(']'))
                    {
                        try
                        {
                            // A string such as ["a.png","b.png"] is read as a JSON array. Invalid
                            // JSON leaves the list empty, and blank entries kept here are skipped
                            // later by InsertImagesIntoParagraphAsync.
                            imageUrls = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(str) ?? new List<string>();
                        }
                        catch (Newtonsoft.Json.JsonException ex)
                        {
                            // 记录日志
                            Console.WriteLine("JSON反序列化失败: " + ex.Message);
                        }
                    }
                    else
                    {
                        // 单张图片URL
                        imageUrls.Add(str);
                    }
                    break;

                // 处理字符串集合
                case IEnumerable<string> urls:
                    // A string is not an IEnumerable<string>, so only real sequences such as
                    // arrays or lists arrive here, and their blank entries are dropped.
                    imageUrls.AddRange(urls.Where(url => !string.IsNullOrWhiteSpace(url)));
                    break;
            }

            // Any other value type gives an empty list.
            return imageUrls;
        }

        /// <summary>
        /// 创建包含图片URL的新段落
        /// </summary>
        /// <param name="documentPart">主文档部分</param>
        /// <param name="originalParagraph">原始段落</param>
        /// <param name="oldValue">原始值</param>
        /// <param name="imageUrls">图片URL列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>新段落</returns>
        private async Task<Paragraph> CreateParagraphWithImagesAsync(MainDocumentPart documentPart, Paragraph originalParagraph, string oldValue, IList<string> imageUrls, CancellationToken cancellationToken = default)
        {
            // 创建新段落
            var newParagraph = (Paragraph)originalParagraph.CloneNode(true);

            // 查找包含目标文本的Run; a placeholder split over several runs takes the first run with text
            var targetRun = FindTargetRun(newParagraph, oldValue) ?? newParagraph.Descendants<Run>().FirstOrDefault(run => run.Elements<Text>().Any());
            // The clone keeps the original's paragraph and run properties, so the pictures share
            // its alignment and style. FindTargetRun only finds a placeholder that sits whole
            // inside one Text node.
            Console.WriteLine($"CreateParagraphWithImages -> newParagraph：[{newParagraph}]，targetRun：[{targetRun}]");

            // A paragraph without any text run is returned as an unchanged copy, and the caller
            // still inserts it.
            if (targetRun is null) return newParagraph;

            // The new paragraph holds the pictures alone: the text around them stays in the original paragraph.
            foreach (var run in newParagraph.Descendants<Run>().Where(run => run != targetRun).ToList())
            {
                // ToList takes a snapshot of the runs first, because removing them while
                // Descendants is being enumerated would break the enumeration.
                run.Remove();
            }

            // 移除原始文本
            ReplaceTextInRun(targetRun, oldValue);
            
            // 插入图片
            await InsertImagesIntoParagraphAsync(documentPart, newParagraph, targetRun, imageUrls, cancellationToken).ConfigureAwait(false);

            return newParagraph;
        }

        /// <summary>
        /// 查找包含目标文本的Run
        /// </summary>
        /// <param name="paragraph">段落</param>
        /// <param name="targetText">目标文本</param>
        /// <returns>包含目标文本的Run</returns>
        private Run FindTargetRun(Paragraph paragraph, string targetText)
        {
            // The Text nodes are searched in order, and the first one containing the full
            // placeholder, ignoring case, decides the run.
            foreach (var textElement in paragraph.Descendants<Text>().ToList())
            {
                if (textElement.Text.Contains(targetText, StringComparison.OrdinalIgnoreCase))
                {
                    return (Run)textElement.Parent;
                }
            }
            // Null makes the caller fall back to the first run with text.
            return null;
        }

        /// <summary>
        /// 在Run中替换文本
        /// </summary>
        /// <param name="run">包含要替换文本的Run</param>
        /// <param name="oldValue">要替换的旧文本</param>
        private void ReplaceTextInRun(Run run, string oldValue)
        {
            // 替换指定Run中的文本: the placeholder becomes a space and the text around it, which the
            // original paragraph keeps, is dropped
            var texts = run.Descendants<Text>().ToList();
            // For example, a run with texts "Photo: " and "${Photo}" ends as "" and " ", so the
            // new paragraph shows none of the surrounding words.
            foreach (var text in texts)
            {
                text.Text = text.Text.Contains(oldValue, StringComparison.OrdinalIgnoreCase) ? " " : string.Empty;
            }
        }

        /// <summary>
        /// 在段落中插入图片
        /// </summary>
        /// <param name="documentPart">主文档部分</param>
        /// <param name="paragraph">段落</param>
        /// <param name="baseRun">基础Run</param>
        /// <param name="imageUrls">图片URL列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步任务</returns>
        private async Task InsertImagesIntoParagraphAsync(MainDocumentPart documentPart, Paragraph paragraph, Run baseRun, IList<string> imageUrls, CancellationToken cancellationToken = default)
        {
            // Appends one run per loaded picture at the end of the paragraph, after the target
            // run. A URL that fails is logged and skipped, so the remaining pictures still load.
            bool isFirstImage = true;

            foreach (var imageUrl in imageUrls)
            {
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    try
                    {
                        // 确保URL是绝对路径或有效的相对路径
                        string absoluteUri = imageUrl.AbsoluteUri(null);

                        Console.WriteLine($"InsertImagesIntoParagraph -> absoluteUri：[{absoluteUri}]");

                        // The Uri constructor needs an absolute form; a malformed string throws
                        // UriFormatException, which is caught below.
                        var uri = new Uri(absoluteUri);
                        var drawing = await GetDrawingAsync(documentPart, uri, cancellationToken).ConfigureAwait(false);

                        Console.WriteLine($"InsertImagesIntoParagraph -> drawing：[{drawing}]");

                        // A null drawing adds nothing and leaves isFirstImage true, so the next
                        // picture that loads still gets the carriage return.
                        if (drawing != null)
                        {
                            if (isFirstImage)
                            {
                                // 第一张图片前在文本所在的Run中添加回车符
                                baseRun.AppendChild(new CarriageReturn());
                                isFirstImage = false;
                            }
                            else
                            {
                                // 后续图片创建新的Run
                                paragraph.AppendChild(new Run(new Text(" ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
                            }

                            // Each drawing gets its own run at the paragraph's end, after the
                            // target run and any spacer runs.
                            paragraph.AppendChild(new Run(drawing));
                        }
                    }
                    catch (UriFormatException uriEx)
                    {
                        // URI格式错误时记录日志
                        Console.WriteLine("图片URL格式无效: " + imageUrl + ", 错误: " + uriEx.Message);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // 记录图片加载失败的日志; a cancellation goes on to the caller
                        Console.WriteLine("插入图片时发生错误: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// 获取默认页面可用尺寸（EMU单位）
        /// </summary>
        /// <returns>默认页面可用尺寸</returns>
        private static (long Width, long Height) DefaultLetterSizeEmu()
        {
            // 默认页面尺寸减去1英寸页边距（TWIP），再转换为EMU (TWIP * 635)
            long availableWidthTwips = 9360L;
            // 9360 and 12960 twips are Letter's 12240 x 15840 less 2880 for two one-inch margins,
            // giving 5943600 x 8229600 EMU; this path reserves no header or footer space.
            long availableHeightTwips = 12960L;

            return (availableWidthTwips * 635L, availableHeightTwips * 635L);
        }
    }
}
