/*
 * Opens an ebook, unpacks it and runs the text of each top-level table-of-contents entry through
 * an NLP pipeline, printing every token with its part-of-speech tag to the console. The pipeline
 * combines OpenNLP models from the given directory with any ONNX models found in the shared data
 * directory. Cancellation is checked between entries rather than between segments.
 */
using System.Text;
using IxvoNo.Catalyst;
using IxvoNo.Catalyst.Base;
using IxvoNo.Catalyst.Models.Adapters;
using IxvoNo.Catalyst.Mosaik.Core;
using IxvoNo.Common;
using IxvoNo.Ebook;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using IxvoNo.Onnx;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoNo.Cli.Controllers;

/// <summary>
/// Experimental EasyRead helpers.
/// </summary>
[Help("EasyRead utilities")]
public class EasyReadController
{
    public EasyReadController(
        IServiceProvider ioC,
        ILoggerProvider logProvider)
    {
        IoC = ioC;
        Log = logProvider.CreateLogger("KbaseDictController");
    }

    /// <summary>
    /// Dependency Injection Container from Startup.
    /// </summary>
    public IServiceProvider IoC { get; }

    ILogger Log { get; }

    /// <summary>
    /// Tag the parts of speech of an ebook's text and output them to console.
    /// </summary>
    /// <param name="nlpModelsDir">OpenNLP models directory (e.g. .../IxvoNoData/opennlp)</param>
    /// <param name="language">OpenNLP model language (e.g. "en")</param>
    /// <param name="tier">Model tier: "light" or "balanced"</param>
    [Action]
    [Help("Parse HTML Page and output to console")]
    public async Task PosTag(
        string ebookFilePath,
        string nlpModelsDir,
        string language = "en",
        string tier = "light",
        CancellationToken ct = default)
    {
        // Any language string that fails to parse falls back to English instead of aborting the
        // command.
        if (!Enum.TryParse<Language>(language, ignoreCase: true, out var lang))
        {
            lang = Language.English;
        }

        // A tier that fails to parse falls back to Balanced, not to the parameter's default of
        // light.
        if (!Enum.TryParse<NlpTier>(tier, ignoreCase: true, out var nlpTier))
        {
            nlpTier = NlpTier.Balanced;
        }

        var factory = new EbookfileFactory(NullLoggerFactory.Instance, IoC);
        var book = factory.OpenEbookfile(ebookFilePath);
        // A null book means the file could not be opened; the error is printed and the action
        // returns without throwing.
        if (book is null)
        {
            ConEx.Error($"Open '{ebookFilePath}' failed");
            return;
        }

        // Unpacking must finish before the TOC container or text segments are read.
        await book.Unpack();

        var rootToc = book.GetTocContainer("/");
        if (rootToc is null)
        {
            ConEx.Error($"No TOC found in '{ebookFilePath}'");
            return;
        }

        // Build a catalyst pipeline using OpenNLP and ONNX models.
        var onnxRegistry = new OnnxModelRegistry();
        var onnxDir = IxvoNoDataPath.OnnxModelsDir;
        // ONNX models are optional: when the directory is missing the registry stays empty and the
        // pipeline is built from OpenNLP models alone.
        if (Directory.Exists(onnxDir))
        {
            onnxRegistry.RegisterModelsDirectory(onnxDir);
        }

        var onnxPipelineFactory = new OnnxPipelineFactory(onnxRegistry);
        var fileStore = IoC.GetRequiredService<IFileStore>();
        var modelRegistry = new OpenNlpModelRegistry();
        modelRegistry.RegisterModelsDirectory(nlpModelsDir);

        // The ONNX factory's CreatePipeline is passed as a delegate so the NLP factory can call it
        // while building its pipeline.
        var pipelineFactory = new NlpPipelineFactory(fileStore, modelRegistry, onnxPipelineFactory.CreatePipeline);
        var pipeline = pipelineFactory.CreatePipeline(lang, nlpTier);

        // A null TocItems list is treated as empty, so the action ends quietly.
        foreach (var toc in rootToc.TocItems ?? Array.Empty<ITocItem>())
        {
            var segments = await book.GetTextSegmentsAsync(toc);
            foreach (var seg in segments)
            {
                var doc = new Document(seg, lang);
                pipeline.ProcessSingle(doc);

                ConEx.MagentaLn(FormatTaggedDocument(doc));
            }

            // The current entry's segments are all processed and printed before cancellation is
            // honoured.
            if (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Joins tokens as value/tag pairs, each followed by a space, across all spans; for example,
    /// tokens "The" and "cat" tagged DET and NOUN give "The/DET cat/NOUN ".
    /// </summary>
    private static string FormatTaggedDocument(Document doc)
    {
        var sb = new StringBuilder();

        foreach (var span in doc.Spans)
        {
            foreach (var token in span)
            {
                sb.Append(token.Value).Append('/').Append(token.POS);
                sb.Append(' ');
            }
        }

        return sb.ToString();
    }
}
