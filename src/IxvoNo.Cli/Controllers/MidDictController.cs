/*
 * Command-line actions that build intermediate database files: an inflection db from BingDict, a
 * word-id db from word frequency, a previous version, inflections and a word-to-ref-word list, and
 * an EnZhMid db combining word ids, ErDict, BingDict and two OMW WordNet lexicons. Each action
 * resolves inputs with ErDataDir.Mid and the output with ErDataDir.Working, calls
 * RenameToNextNumberedNameIfApplicable on the output path, runs a builder, then prints the
 * builder's counters. Inflection.db3 and WordId.db3 are default names both for one action's output
 * and for another's input.
 */
using IxvoNo.Cli.ErDict;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using System.IO;

namespace IxvoNo.Cli.Controllers
{
    [Help("Intermediate data utilities")]
    public class MidDictController
    {
        /// <summary>
        /// Handed to every builder this controller creates.
        /// </summary>
        private readonly System.IServiceProvider _ioC;
        public MidDictController(System.IServiceProvider ioC) { _ioC = ioC; }

        [Action, Help("Build inflection db file")]
        public void BuildInflectionDb([Help("Filename/path of BingDict")]string bingDictFile = @"BingDict.db3", 
            [Help("Output file path")]string outFile = @"Inflection.db3",
            [Help("Items per batch")]int batch = 1000, [Help("Max items to process")]int limit = -1, CancellationToken ct = default)
        {
            // Input is resolved with ErDataDir.Mid while the output below is resolved with
            // ErDataDir.Working.
            var bingDict = Helper.ResolveFilePath(bingDictFile, ErDataDir.Mid);
            var inflectionFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
            // Runs before the builder is created, so it acts on the output path before anything is
            // written.
            Helper.RenameToNextNumberedNameIfApplicable(inflectionFilePath, false);

            var iflDbBuilder = new IflDbBuilder(_ioC, bingDict, batch);
            // batch and limit (default -1) pass through unchanged; the counters printed below are
            // read after this call returns.
            iflDbBuilder.BuildInflectionDbFile(inflectionFilePath, limit, ct);

            ConEx.Ln(false);
            ConEx.Info($"{iflDbBuilder.InputItemCount} input items");
            ConEx.Info($"{iflDbBuilder.OutputItemCount} saved.");
        }

        [Action, Help("Build word Obid/Lw/RefId/RefLw/FreqRatio db file")]
        public void BuildWordIdDb([Help("Filename/path of WordFreqDb")]string wordFreqFile = @"WordFreq.db3",
            [Help("Filename/path of the last version")]string preVerFile = @"WordId.db3",
            [Help("Filename/path of InflectionsDb")]string inflectionFile = @"Inflection.db3",
            [Help("Filename/path of Lw2RefLw")]string lw2RefLwFile = @"Lw2RefLw.txt",
            [Help("Filename/path of output file")]string outFile = @"WordId.db3",
             [Help("Items per batch")]int batch = 1000, [Help("Max items to process")]int limit = -1,
             CancellationToken ct = default)
        {
            var wordFreq = Helper.ResolveFilePath(wordFreqFile, ErDataDir.Mid);
            // preVerFile and outFile both default to WordId.db3 but are resolved with Mid and
            // Working respectively.
            var preVer = Helper.ResolveFilePath(preVerFile, ErDataDir.Mid);
            var lw2RefLw = Helper.ResolveFilePath(lw2RefLwFile, ErDataDir.Mid);
            var inflection = Helper.ResolveFilePath(inflectionFile, ErDataDir.Mid);
            var wordIdFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);

            Helper.RenameToNextNumberedNameIfApplicable(wordIdFilePath, false);
            WordIdDbBuilder builder = new WordIdDbBuilder(_ioC, preVer, wordFreq, inflection, lw2RefLw, batch);

            builder.Build(wordIdFilePath, limit, ct);

            ConEx.Ln(false);
            ConEx.Info($"{builder.InputItemCount} input items.");
            ConEx.Info($"{builder.Lw2RefLwItemCount} word(s) in word-to-ref-word file loaded.");
            ConEx.Info($"{builder.OutputItemCount} items saved.");
            ConEx.Info($"{builder.NewItemCount} new items.");
            ConEx.Info($"{builder.RefIdAddedItemCount} RefIds are added.");
            ConEx.Info($"{builder.RefIdRemovedItemCount} RefIds are removed.");
            ConEx.Info($"{builder.RefIdChangedItemCount} RefIds are changed.");
            ConEx.Info($"{builder.RefIdKeptItemCount} non-empty RefIds are kept.");
            ConEx.EmInfo(@$"Verifying...");
            // VerifyData checks the file just written; on failure an error is printed and the
            // method returns without the success message, and no status code is returned.
            if (builder.VerifyData(wordIdFilePath) is false)
            {
                ConEx.Error("Verification failed.");
                return;
            }

            ConEx.Succeed("Verification passed.");
        }

        [Action, Help("Build EngHans SQLite database file, which will be used for building various dict db files")]
        public int BuildEnZhMidDb(string outFile = "EnZhMid.db3",
            string wordIdDbFile = "WordId.db3",
            string erDictDbFile = "ErDict.db3",
            string bingDictDbFile = "BingDict.db3",
            string enOmwLexiconFile = "wn-data-eng.omw",
            string zhOmwLexiconFile = "wn-data-cmn.omw",
            [Help("Items per batch")] int batch = 1000, int limit = -1,
            CancellationToken ct = default)
        {
            var wordIdDb = Helper.ResolveFilePath(wordIdDbFile, ErDataDir.Mid);
            var erDict = Helper.ResolveFilePath(erDictDbFile, ErDataDir.Mid);

            var bingDict = Helper.ResolveFilePath(bingDictDbFile, ErDataDir.Mid);
            // The OMW lexicons are looked up under the wns/eng and wns/cow folders inside
            // ErDataDir.Dist.
            var enOmwLexiconFilePath = Helper.ResolveFilePath(enOmwLexiconFile, Path.Combine(ErDataDir.Dist, "wns", "eng"));
            var zhOmwLexiconFilePath = Helper.ResolveFilePath(zhOmwLexiconFile, Path.Combine(ErDataDir.Dist, "wns", "cow"));

            var builder = new EnZhMidDbBuilder(_ioC, wordIdDb, erDict, bingDict, enOmwLexiconFilePath, zhOmwLexiconFilePath);
            var outPath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
            Helper.RenameToNextNumberedNameIfApplicable(outPath, false);
            // Build takes limit before batch, the reverse of the parameter order in this action's
            // signature.
            builder.Build(outPath, limit, batch, ct);

            ConEx.Ln(false);
            ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
            ConEx.Info($"{builder.OutputItemCount:N0} items saved to '{outPath}'");
            // The discarded-items warning appears only when at least one item had no definition.
            if (builder.NoDefItemCount > 0)
                ConEx.Warn($"{builder.NoDefItemCount:N0} items without definition, discarded");
            ConEx.Ln(false);
            ConEx.Info($"{builder.CcDefCount:N0} concise defs");
            ConEx.Info($"{builder.ErDictCcDefCount:N0} concise defs from old version of ErDict");

            ConEx.Ln(false);
            ConEx.Info($"{builder.ZhDefCount:N0} Bing E-C defs");
            ConEx.Info($"{builder.EnDefCount:N0} Bing E-E defs");
            ConEx.Info($"{builder.ZhWebDefCount:N0} Bing Web defs");
            ConEx.Info($"{builder.ZhAuthDefCount:N0} Bing Auth defs");

            ConEx.Ln(false);
            ConEx.Info($"{builder.EnWnDefCount:N0} En WordNet defs");
            ConEx.Info($"{builder.ZhWnDefCount:N0} Zh WordNet defs");
            ConEx.Ln(false);
            ConEx.Info($"{builder.MmCount:N0} Mm from old version of ErDict");
            ConEx.Info($"{builder.ExsCount:N0} Exs from old version of ErDict");
            // Returns 0 on every path that reaches here; failures surface only as exceptions from
            // the builder.
            return 0;
        }
    }
}
