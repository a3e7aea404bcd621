/*
 * Exposes command-line actions that turn dictionary sources into lexicon files. Each build action
 * runs the same path: a Webster, CC-CEDICT or Kbook parser yields a header builder and a table of
 * data-set entries keyed by data-set name, and the text lexicon writer factory writes both to the
 * target path. Kbook data can also pass through a post-process delegate, be exported as
 * tab-separated lines, or be stored in a key-value SQLite lexicon, and CreateKbookDb loads input
 * tables into a Kitems table. Most actions time their work and report failures on the console
 * instead of propagating them, but the Kbook paths rethrow cancellation.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxvoNo.Internal.CommandLine;
using IxvoNo.Internal.File;
using IxvoNo.Lexicon;
using IxvoNo.Lexicon.Parser;
using IxvoNo.Cli.Lexicon;
using IxvoNo.Cli.Corpus;

namespace IxvoNo.Cli.Controllers
{
    [Help("Lexicon utilities")]
    public class LexiconController
    {
        /// <summary>
        /// Service provider used only to resolve IFileStore on demand for the Webster parser; the
        /// other dependencies are injected directly.
        /// </summary>
        private readonly System.IServiceProvider _ioC;
        private readonly ICeDictParserFactory _ceDictParserFactory;
        private readonly IKbookParserFactory _kbookParserFactory;
        private readonly IKvSqliteLexiconFactory _kvSqliteLexiconFactory;
        private readonly ITextLexiconWriterFactory _textLexiconWriterFactory;

        public LexiconController(System.IServiceProvider ioC, ILoggerProvider logProvider, ITextLexiconWriterFactory textLexiconWriterFactory, IKvSqliteLexiconFactory kvSqliteLexiconFactory, IKbookParserFactory kbookParserFactory, ICeDictParserFactory ceDictParserFactory)
        {
            _ioC = ioC;
            _textLexiconWriterFactory = textLexiconWriterFactory;
            _kvSqliteLexiconFactory = kvSqliteLexiconFactory;
            _kbookParserFactory = kbookParserFactory;
            _ceDictParserFactory = ceDictParserFactory;
            // This logger is handed to the CEDICT and Kbook parser factories so parsing messages
            // share one category.
            Log = logProvider.CreateLogger("LexiconController");
        }

        ILogger Log { get; }

        [Action, Help("Build Webster dictionary xml and json data")]
        public async Task BuildWebsterJsonFile(string sourceFileDir, string outputDir, CancellationToken ct = default)
        {
            try
            {
                WebsterParser parser = new(_ioC.GetRequiredService<IFileStore>())
                {
                    SourceFileDir = sourceFileDir, OutputDir = outputDir,
                };
                // The log events are static on WebsterParser, so these handlers route messages
                // from any parser instance to the console logging extensions, not just from this
                // one.
                WebsterParser.LogTrace += m => m.Info();
                WebsterParser.LogWarning += m => m.Warn();
                WebsterParser.LogError += m => m.Error();
                Stopwatch stopWatch = Stopwatch.StartNew();
                // ConvertToXmlAndJsonFile writes its output under OutputDir; the elapsed time
                // printed next covers this conversion only.
                await parser.ConvertToXmlAndJsonFile(ct);
                $"It takes {stopWatch.ElapsedMilliseconds:N0} ms.".MagentaLn(false);
                stopWatch.Stop();
            }
            catch (System.Exception e)
            {
                // Any failure, cancellation included, is reported through the Exception extension
                // and swallowed, so the action completes normally.
                e.Exception();
            }
        }

        [Action, Help("Build Webster lexicon")]
        public async Task BuildWebster(string sourceFileDir, string lexiconFilePath, CancellationToken ct = default)
        {
            try
            {
                // Only SourceFileDir is set because this action consumes the entries returned by
                // ConvertToDictionaryData rather than the XML/JSON output.
                WebsterParser parser = new(_ioC.GetRequiredService<IFileStore>()) {SourceFileDir = sourceFileDir};
                WebsterParser.LogTrace += m => m.Info();
                WebsterParser.LogWarning += m => m.Warn();
                WebsterParser.LogError += m => m.Error();
                var entries = await parser.ConvertToDictionaryData(ct);
                // One data set with links enabled, English to English, and a single binary-type
                // index under the default primary index name.
                var dataSetInfoBuilder = new DataSetInfo.Builder()
                {
                    Config =
                    {
                        HasLinks = true, SourceLangCode = "eng", TargetLangCode = "eng"
                    },
                    IndexInfos = new()
                    {
                        {
                            LexiconDef.DefaultPrimaryIndexName,
                            new IndexInfo() {Config = new IndexConfig() {Type = IndexType.Binary,},}
                        },
                    },
                };
                // The same default data-set name keys both this header entry and the entries
                // dictionary below, which pairs the data-set description with its entries.
                LexiconHeader.Builder headerBuilder = new()
                {
                    Signature = LexiconDef.MakeSignature(1),
                    ShortName = "Webster",
                    Name = "Webster 1913",
                    SourceLangCode = "eng",
                    TargetLangCode = "eng",
                    Url = "http://www.gutenberg.org/ebooks/29765",
                    License = "Project Gutenberg License",
                    LanguageTable = new() {"eng"},
                    DataSetInfos = new()
                    {
                        {
                            LexiconDef.DefaultDataSetName,
                            dataSetInfoBuilder
                        }
                    }
                };

                Dictionary<string, IEnumerable<IDataSetEntry<string, string>>> dataSets = new Dictionary<string, IEnumerable<IDataSetEntry<string, string>>>()
                {
                    {
                        LexiconDef.DefaultDataSetName, entries
                    },
                };
                // The writer combines the header builder and the single data set into the file at
                // lexiconFilePath.
                _textLexiconWriterFactory.CreateWriter(headerBuilder, dataSets).CreateLexiconFile(lexiconFilePath);
                
                ConEx.Ln(false);
                // DictEntryCounts is read after the conversion above has run, and each key/count
                // pair is printed as one line.
                foreach (var kv in parser.DictEntryCounts)
                {
                    ConEx.EmInfo($"{kv.Key}: \t{kv.Value}");
                }
                ConEx.Ln(false);
            }
            catch (System.Exception e)
            {
                e.Exception();
            }
        }

        [Action, Help("Build CC-CEDICT lexicon")]
        public async Task BuildCedict(string sourceFilePath, string lexiconFilePath, CancellationToken ct = default)
        {
            try
            {
                // Same layout as the Webster build but Mandarin (cmn) to English, so the language
                // table lists both codes.
                var dataSetInfoBuilder = new DataSetInfo.Builder()
                {
                    Config =
                    {
                        HasLinks = true, SourceLangCode = "cmn", TargetLangCode = "eng",
                    },
                    IndexInfos = new()
                    {
                        {
                            LexiconDef.DefaultPrimaryIndexName,
                            new IndexInfo() {Config = new IndexConfig() {Type = IndexType.Binary,},}
                        },
                    },
                };
                LexiconHeader.Builder headerBuilder = new()
                {
                    Signature = LexiconDef.MakeSignature(1),
                    Name = "CEDICT",
                    ShortName = "CEDICT",
                    SourceLangCode = "cmn",
                    TargetLangCode = "eng",
                    Url = "https://cc-cedict.org/wiki/",
                    License = "Creative Commons Attribution-Share Alike 3.0",
                    LanguageTable = new() {"cmn", "eng"},
                    DataSetInfos = new()
                    {
                        {
                            LexiconDef.DefaultDataSetName,
                            dataSetInfoBuilder
                        }
                    }
                };

                // Timing starts after header setup, so it covers parsing and writing only.
                Stopwatch stopWatch = Stopwatch.StartNew();

                // The parser receives the prepared header; the writer below reads
                // parser.HeaderBuilder and parser.EntriesTable, which are used only after
                // ParseAsync has completed.
                var parser = _ceDictParserFactory.CreateParser(sourceFilePath, headerBuilder, Log);

                await parser.ParseAsync(ct);

                _textLexiconWriterFactory.CreateWriter(parser.HeaderBuilder, parser.EntriesTable).CreateLexiconFile(lexiconFilePath);

                $"It takes {stopWatch.ElapsedMilliseconds:N0} ms.".MagentaLn(false);
                stopWatch.Stop();
            }
            catch (System.Exception e)
            {
                e.Exception();
            }
        }

        [Action, Help("Build Kbook lexicon")]
        public async Task BuildKbook(string bkid, string lexiconFilePath, bool discardNote = false, CancellationToken ct = default)
        {
            // A null post-process step means the parsed entries are written unchanged.
            await BuildKbookAsync(bkid, lexiconFilePath, discardNote, null, ct);
        }

        /// <summary>
        /// Shared by BuildKbook, BuildMnemonicsLexicon and BuildExampleSentencesLexicon; the
        /// optional postProcess receives the header builder and the parsed entry table and returns
        /// the table to write in its place.
        /// </summary>
        private async Task BuildKbookAsync(string bkid, string lexiconFilePath, 
            bool discardNote,
            Func<LexiconHeader.Builder, IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>, CancellationToken, Task<IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>>>? postProcess,
            CancellationToken ct)
        {
            try
            {
                // The parser starts from an empty header builder; no header fields are set in this
                // method.
                var parser = _kbookParserFactory.CreateParser(bkid, discardNote, new LexiconHeader.Builder(), Log);
                
                Stopwatch stopWatch = Stopwatch.StartNew();

                await parser.ParseAsync(ct);

                var header = parser.HeaderBuilder;
                // For BuildMnemonicsLexicon this awaits ConvertToMnemonics, and its returned table
                // replaces EntriesTable; the same header builder goes to the delegate and then to
                // the writer.
                var entries = postProcess is null ? parser.EntriesTable : await postProcess(header, parser.EntriesTable, ct);

                ConEx.Info("Building lexicon " + lexiconFilePath + "...");
                _textLexiconWriterFactory.CreateWriter(header, entries).CreateLexiconFile(lexiconFilePath);

                $"It takes {stopWatch.ElapsedMilliseconds:N0} ms.".MagentaLn(false);
                stopWatch.Stop();

            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it, while every other failure is
                // reported and swallowed below.
                throw;
            }
            catch (System.Exception e)
            {
                e.Exception();
            }

        }

        [Action, Help("Build Kbook lexicon")]
        public async Task ExportKbook(string bkid, string lexiconFilePath, bool discardNote = false, CancellationToken ct = default)
        {
            // Exports the parsed Kbook entries as tab-separated lines rather than a lexicon file.
            await ExportKbookAsync(bkid, lexiconFilePath, discardNote, null, ct);
        }

        /// <summary>
        /// No try/catch here, so parse errors, IO errors and cancellation all reach the caller.
        /// Each row is iid, id, rid, question, phonetic and answer, plus notes unless discardNote
        /// is set.
        /// </summary>
        private async Task ExportKbookAsync(string bkid, string lexiconFilePath, bool discardNote,
            Func<LexiconHeader.Builder, IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>, CancellationToken, Task<IReadOnlyDictionary<string, IEnumerable<IDataSetEntry<string, string>>>>>? postProcess,
            CancellationToken ct)
        {
            var parser = _kbookParserFactory.CreateParser(bkid, discardNote, new LexiconHeader.Builder(), Log);

            await parser.ParseAsync(ct);

            var header = parser.HeaderBuilder;
            var entries = postProcess is null ? parser.EntriesTable : await postProcess(header, parser.EntriesTable, ct);

            ConEx.Info("Output TAB file " + lexiconFilePath + "...");

            // File.OpenWrite does not truncate, so the old file is deleted first; otherwise a
            // shorter export would leave trailing bytes of the previous one.
            if (File.Exists(lexiconFilePath)) File.Delete(lexiconFilePath);
            using FileStream fs = File.OpenWrite(lexiconFilePath);
            using StreamWriter writer = new StreamWriter(fs);
            foreach (var pair in entries)
            {
                var items = pair.Value;
                // iid restarts at 1 for each data set and counts every entry, skipped ones
                // included; if the second entry is skipped, the third is still written with iid 3.
                int iid = 0;
                foreach (var item in items)
                {
                    iid++;
                    var key = item.Key;
                    var links = item.Links;
                    // An entry is written only when Links is non-null and empty; null or non-empty
                    // links produce a warning and the entry is skipped.
                    if (links is null || links.Count != 0)
                    {
                        // Cancellation is checked only on skip paths, and break leaves just the
                        // current data set's loop.
                        if (ct.IsCancellationRequested) break;
                        ConEx.Warn("'" + key + "', Links not empty: " + JsonSerializer.Serialize(links));
                        continue;
                    }
                    var contents = item.Contents;
                    // Expected field count: 5 with discardNote (id, rid, question, phonetic,
                    // answer) or 6 with notes; the parser was created with the same flag.
                    if (contents is null || contents.Count != (discardNote ? 5 : 6))
                    {
                        if (ct.IsCancellationRequested) break;
                        ConEx.Warn("Invalid Contents: " + JsonSerializer.Serialize(contents));
                        continue;
                    }

                    var id = contents[0];
                    var rid = contents[1];
                    var question = contents[2];
                    var phonetic = contents[3];
                    // Keeps the answer inside one field and one line: tabs become four spaces,
                    // CRLF and CR become LF, then LF becomes <br />. CRLF is replaced before CR so
                    // it yields one break, e.g. "a\tb\r\nc" becomes "a    b<br />c".
                    var answer = contents[4].Replace("\t", "    ").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br />");

                    if (discardNote)
                    {
                        writer.WriteLine($"{iid}\t{id}\t{rid}\t{question}\t{phonetic}\t{answer}");
                    }
                    else
                    {
                        // Notes get the same normalization as the answer so they cannot add
                        // columns or lines.
                        var notes = contents[5].Replace("\t", "    ").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br />");
                        writer.WriteLine($"{iid}\t{id}\t{rid}\t{question}\t{phonetic}\t{answer}\t{notes}");
                    }
                }
            }
        }

        [Action, Help("Import sources table.")]
        public async Task CreateKbookDb(string inputs, string dbFilePath, int maxLines = -1, CancellationToken ct = default)
        {
            // Kitems holds an integer primary key Iid followed by text columns Id, R, Q, P, A and
            // N, the same order as the fields ExportKbook writes; maxLines is passed through
            // unchanged.
            var creator = new CorpusTableCreator("Kitems",  maxLines,
                new ColDef[] {
                    ColDef.IntCol(name: "Iid", isPrimaryKey: true), ColDef.TextCol("Id"), ColDef.TextCol("R"), ColDef.TextCol("Q"), ColDef.TextCol("P"), ColDef.TextCol("A"), ColDef.TextCol("N")
                });
            // CreateTable is synchronous and runs on the thread pool; the token also goes to
            // Task.Run, so a request cancelled before start never runs the import.
            await Task.Run(() => creator.CreateTable(inputs, dbFilePath, null, null, ct), ct);
        }

        [Action, Help("Build Mnemonics lexicon")]
        public async Task BuildMnemonicsLexicon(string bkid, string lexiconFilePath, bool discardNote = false, CancellationToken ct = default)
        {
            // ConvertToMnemonics reshapes the parsed entries before they are written.
            await BuildKbookAsync(bkid, lexiconFilePath, discardNote, KbookParserPostProcess.ConvertToMnemonics, ct);
        }

        [Action, Help("Build Examples lexicon")]
        public async Task BuildExampleSentencesLexicon(string bkid, string lexiconFilePath, bool discardNote = false, CancellationToken ct = default)
        {
            // ConvertToExamples reshapes the parsed entries before they are written.
            await BuildKbookAsync(bkid, lexiconFilePath, discardNote, KbookParserPostProcess.ConvertToExamples, ct);
        }
        
        [Action, Help("Build KvSqlite lexicon")]
        public async Task BuildKvSqliteLexicon(string bkid, string lexiconFilePath, bool discardNote = false, CancellationToken ct = default)
        {
            try
            {
                // Stores entries as key/value records in a KvSqlite lexicon instead of a text
                // lexicon, with no post-processing step.
                var parser = _kbookParserFactory.CreateParser(bkid, discardNote, new LexiconHeader.Builder(), Log);

                Stopwatch stopWatch = Stopwatch.StartNew();

                await parser.ParseAsync(ct);

                var entries = parser.EntriesTable;

                ConEx.Info("Building lexicon " + lexiconFilePath + "...");
                using (var lexicon = _kvSqliteLexiconFactory.OpenLexicon(lexiconFilePath))
                {
                    // Only the default data set is stored; any other data sets in the table are
                    // ignored.
                    IEnumerable<KvEntity> items = BuildData(entries[LexiconDef.DefaultDataSetName]);
                    // BuildData is lazy, so the key check and cancellation checks run while
                    // BatchCreateOrUpdate enumerates, inside the try block.
                    lexicon.BatchCreateOrUpdate(items);
                }

                $"It takes {stopWatch.ElapsedMilliseconds:N0} ms.".MagentaLn(false);
                stopWatch.Stop();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                e.Exception();
            }

            // Iterator that maps each entry to a KvEntity and checks cancellation every 1000
            // items.
            IEnumerable<KvEntity> BuildData(IEnumerable<IDataSetEntry<string, string>> entries)
            {
                int n = 0;
                foreach (IDataSetEntry<string, string> entry in entries)
                {
                    // A null or empty key aborts the whole build; the exception is reported by the
                    // catch above.
                    if (string.IsNullOrEmpty(entry.Key))
                    {
                        throw new System.Exception("entry.Key shouldn't be null");
                    }
                    // Contents are joined with newlines, so ["a", "b"] is stored as "a\nb".
                    KvEntity item = new KvEntity.Builder()
                    {
                        Key = entry.Key,
                        Value = string.Join("\n", entry.Contents),
                    }.Build();
                    // Checks cancellation on the 1000th, 2000th and later entries, so up to 999
                    // more items can be produced after a cancel request.
                    if (++n % 1000 == 0) ct.ThrowIfCancellationRequested();
                    yield return item;
                }
            }
        }
    }
}
