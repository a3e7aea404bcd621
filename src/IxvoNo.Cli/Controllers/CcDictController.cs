/*
 * Command-line actions for building concise dictionaries: each one works out default file names
 * from the language arguments, resolves them under the ErData directories and hands the real work
 * to a builder created fresh for that call. The actions backed by CcDictBuilder follow a pipeline
 * through shared file names: BuildCcDict writes a raw TSV, CheckRawFile reads that same default
 * name, and BuildCcDictFromTsv turns it into per-language databases. GenBatchFile and
 * BuildCcDictFromJsonl cover the OpenAI batch route instead. After the awaited builder call, the
 * action reads the builder's counters and prints them, most often with elapsed time and a
 * words-per-hour rate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using IxvoNo.Cli.CcDict;
using IxvoNo.Cli.ErDict;
using IxvoNo.Internal.CommandLine;

namespace IxvoNo.Cli.Controllers;

[Help("Concise dictionaries building utilities")]
public class CcDictController(IServiceProvider ioC, ILoggerProvider logProvider) {
	/// <summary>
	/// Per-language subdirectory name under both the Working and Dist data roots, e.g.
	/// Working/cc_dicts/en.
	/// </summary>
	private const string CcDictsDirName = "cc_dicts";
	/// <summary>
	/// Used both as the file-name prefix and as the default value of several outFile parameters, so
	/// code can tell whether the caller supplied a name.
	/// </summary>
	private const string CcDictPrefix = "cc_dict";

	private readonly IServiceProvider _ioC = ioC;

	/// <summary>
	/// Created from the injected provider; none of the code shown here writes to it.
	/// </summary>
	private ILogger Log { get; } = logProvider.CreateLogger("CcDictController");

	[Action]
	[Help("Generate OpenAI API batch file from word list")]
	public async Task GenBatchFile(string sourceLang, string targetLangs,
			string? outFile = CcDictPrefix, string? wordListFile = null, int wordsPerRequest = 100,
			int maxTokens = 16000,
			CancellationToken ct = default) {
		// With sourceLang "en" the default list is "cc_dict_en.txt", resolved against
		// Mid/wordlist.
		wordListFile ??= $"{CcDictPrefix}_{sourceLang}.txt";
		string srcDir = Path.Combine(ErDataDir.Mid, "wordlist");
		string wordListFilePath = Helper.ResolveFilePath(wordListFile, srcDir);

		// Batch files go to Working/cc_dict, not to the per-language cc_dicts folder that the
		// other actions use.
		string dstDir = Path.Combine(ErDataDir.Working, CcDictPrefix);
		// Only when outFile is still the prefix default is it replaced; for "en" and "zh,ja" it
		// becomes "cc_dict_en_zh-ja.jsonl".
		outFile = outFile != CcDictPrefix ? outFile : $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.jsonl";
		string outFilePath = Helper.ResolveFilePath(outFile, dstDir);
		// Runs before the builder writes, so whatever the helper does with an existing file at
		// this path happens first.
		Helper.RenameToNextNumberedNameIfApplicable(outFilePath);

		DateTime startTs = DateTime.UtcNow;

		CcDictBuilder builder = new CcDictBuilder(_ioC);
		// The flags are true whenever sourceLang differs from the whole, unsplit targetLangs
		// string. "en" with "en" gives false, so all three fields are kept; "en" with "en,zh"
		// gives true.
		await builder.GenBatchFile(sourceLang, targetLangs.Split(','), wordListFilePath, outFilePath,
				wordsPerRequest, maxTokens,
				noLemma: (sourceLang != targetLangs), noIpa: (sourceLang != targetLangs),
				noPos: (sourceLang != targetLangs),
				ct);

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{outFilePath}'");
		// The existing-item warning appears only when the builder counted at least one.
		if (builder.ExistingItemCount > 0) {
			ConEx.Warn($"{builder.ExistingItemCount:N0} items existed");
		}

		TimeSpan elapsed = DateTime.UtcNow - startTs;

		// The rate is input items divided by fractional hours: 500 items over 15 minutes (0.25 h)
		// prints 2,000 words/hr.
		ConEx.EmInfo($"Elapsed: {elapsed}, {builder.InputItemCount / elapsed.TotalHours:N0} words/hr");
	}

	[Action]
	[Help("CheckRawFile")]
	public async Task CheckRawFile(string sourceLang, string targetLangs,
			string? inRawFile = null, string? outRawFile = null, string? keyLineFile = null,
			string? sourceDelimiter = null,
			bool? noLemma = null, bool? noIpa = null, bool? noPos = null,
			CancellationToken ct = default) {
		// Every file of this action lives in Working/cc_dicts/<sourceLang>.
		string dstDir = Path.Combine(ErDataDir.Working, CcDictsDirName, sourceLang);
		// For "en" and "zh,ja" the defaults are "cc_dict_en_zh-ja.raw.tsv" (input), "…out.raw.tsv"
		// (output) and "…out" (key lines).
		inRawFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.raw.tsv";
		string inRawFilePath = Helper.ResolveFilePath(inRawFile, dstDir);
		outRawFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.out.raw.tsv";
		string outRawFilePath = Helper.ResolveFilePath(outRawFile, dstDir);
		keyLineFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.out";
		string keyLineFilePath = Helper.ResolveFilePath(keyLineFile, dstDir);

		DateTime startTs = DateTime.UtcNow;

		CcDictBuilder builder = new CcDictBuilder(_ioC);
		// An explicit flag from the command line wins; a null flag falls back to the sourceLang !=
		// targetLangs rule.
		await builder.CheckRawFile(sourceLang, targetLangs.Split(','), inRawFilePath, outRawFilePath,
				sourceDelimiter,
				noLemma ?? (sourceLang != targetLangs), noIpa ?? (sourceLang != targetLangs),
				noPos ?? (sourceLang != targetLangs),
				ct);
		// Takes only a path and a suffix, so it must run after the awaited check on the same
		// builder instance, whose state it saves.
		builder.SaveKeyLines(keyLineFilePath, "raw.tsv");

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		// Also reads the state left by CheckRawFile; calling it on a new builder would not report
		// this run.
		builder.PrintKeyLinesSum();

		TimeSpan elapsed = DateTime.UtcNow - startTs;
		ConEx.EmInfo($"Elapsed: {elapsed}");
	}

	[Action]
	[Help("Build CcDict from OpenAI API batch file result")]
	public async Task BuildCcDictFromJsonl(string sourceLang, string targetLangs,
			string outDbFile = CcDictPrefix, string? outRawFile = null, string? invalidFile = null,
			string? batchResultFile = null,
			bool? noLemma = null, bool? noIpa = null, bool? noPos = null,
			string? delimiter = "\t",
			CancellationToken ct = default) {
		// Intermediate files (batch result, raw and invalid TSVs) stay in the working folder,
		// while databases go to the Dist folder.
		string dstDir = Path.Combine(ErDataDir.Working, CcDictsDirName, sourceLang);
		string distDir = Path.Combine(ErDataDir.Dist, CcDictsDirName, sourceLang);
		batchResultFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}_batch_out.jsonl";
		string batchResultFilePath = Helper.ResolveFilePath(batchResultFile, dstDir);

		// Yields one database path per target language, in targetLangs order and matching the
		// split array passed below. For outDbFile "cc_dict", "en" and "zh,ja" it yields
		// cc_dict_en_zh.db3 and cc_dict_en_ja.db3.
		string[] outDbFilePaths = targetLangs.Split(',')
				.Select(targetLang => {
					string outDbFilePath = Helper.ResolveFilePath($"{outDbFile}_{sourceLang}_{targetLang}.db3", distDir);
					Helper.RenameToNextNumberedNameIfApplicable(outDbFilePath);
					return outDbFilePath;
				})
				.ToArray();

		outRawFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}_batch_raw.tsv";
		string outRawFilePath = Helper.ResolveFilePath(outRawFile, dstDir);
		invalidFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}_batch_invalid.tsv";
		string invalidRawFilePath = Helper.ResolveFilePath(invalidFile, dstDir);
		// The reference is the monolingual database, e.g. cc_dict_en_en.db3. When that file does
		// not exist the builder receives null.
		string? refDbFilePath = Helper.ResolveFilePath($"{CcDictPrefix}_{sourceLang}_{sourceLang}.db3", distDir);
		if (!File.Exists(refDbFilePath)) {
			refDbFilePath = null;
		}

		DateTime startTs = DateTime.UtcNow;

		CcDictBuilder builder = new CcDictBuilder(_ioC);
		// The delimiter defaults to a tab and is passed through unchanged, null included.
		await builder.BuildCcDictFromJsonl(sourceLang, targetLangs.Split(','), batchResultFilePath,
				refDbFilePath, outDbFilePaths, invalidRawFilePath, outRawFilePath,
				noLemma ?? (sourceLang != targetLangs), noIpa ?? (sourceLang != targetLangs),
				noPos ?? (sourceLang != targetLangs),
				delimiter, ct);

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{string.Join(", ", outDbFilePaths)}'");
		if (builder.ExistingItemCount > 0) {
			ConEx.Warn($"{builder.ExistingItemCount:N0} items existed");
		}

		TimeSpan elapsed = DateTime.UtcNow - startTs;

		ConEx.EmInfo($"Elapsed: {elapsed}, {builder.InputItemCount / elapsed.TotalHours:N0} words/hr");
	}

	[Action]
	[Help("Build CcDict from tsv file")]
	public async Task BuildCcDictFromTsv(string sourceLang, string targetLangs,
			string outDbFile = CcDictPrefix, string? refDbFile = null, string? outRawFile = null, string? invalidFile = null,
			string? tsvFile = null,
			bool? noLemma = null, bool? noIpa = null, bool? noPos = null,
			string? tsvDelimiter = "\t",
			CancellationToken ct = default) {
		string dstDir = Path.Combine(ErDataDir.Working, CcDictsDirName, sourceLang);
		string distDir = Path.Combine(ErDataDir.Dist, CcDictsDirName, sourceLang);
		// The default input is the same raw TSV name that BuildCcDict writes and CheckRawFile
		// reads in this folder.
		tsvFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.raw.tsv";
		string tsvFilePath = Helper.ResolveFilePath(tsvFile, dstDir);

		// One database per target language in Dist/cc_dicts/<sourceLang>, each passed through the
		// rename helper before anything is built.
		string[] outDbFilePaths = targetLangs.Split(',')
				.Select(targetLang => {
					string outDbFilePath = Helper.ResolveFilePath($"{outDbFile}_{sourceLang}_{targetLang}.db3", distDir);
					Helper.RenameToNextNumberedNameIfApplicable(outDbFilePath);
					return outDbFilePath;
				})
				.ToArray();

		outRawFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}_out.tsv";
		string outRawFilePath = Helper.ResolveFilePath(outRawFile, dstDir);
		invalidFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}_invalid.tsv";
		string invalidRawFilePath = Helper.ResolveFilePath(invalidFile, dstDir);
		string? refDbFilePath = null;
		// The default reference is the monolingual database in Dist. An explicit refDbFile is
		// resolved against the working folder instead.
		if (refDbFile == null) {
			refDbFilePath = Helper.ResolveFilePath($"{CcDictPrefix}_{sourceLang}_{sourceLang}.db3", distDir);
		} else {
			refDbFilePath = Helper.ResolveFilePath(refDbFile, dstDir);
		}

		// Whether the path came from the caller or the default, a missing file turns into null.
		if (!File.Exists(refDbFilePath)) {
			refDbFilePath = null;
		}

		DateTime startTs = DateTime.UtcNow;

		CcDictBuilder builder = new CcDictBuilder(_ioC);
		await builder.BuildCcDictFromTsv(sourceLang, targetLangs.Split(','), tsvFilePath,
				refDbFilePath, outDbFilePaths, invalidRawFilePath, outRawFilePath,
				noLemma ?? (sourceLang != targetLangs), noIpa ?? (sourceLang != targetLangs),
				noPos ?? (sourceLang != targetLangs),
				tsvDelimiter, ct);

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{string.Join(", ", outDbFilePaths)}'");
		if (builder.ExistingItemCount > 0) {
			ConEx.Warn($"{builder.ExistingItemCount:N0} items existed");
		}

		TimeSpan elapsed = DateTime.UtcNow - startTs;

		ConEx.EmInfo($"Elapsed: {elapsed}, {builder.InputItemCount / elapsed.TotalHours:N0} words/hr");
	}

	[Action]
	[Help("Fix CcDict")]
	public async Task FixCcDict(string sourceLang, string inFile = CcDictPrefix, string refFile = CcDictPrefix,
			string? fields = null, CancellationToken ct = default) {
		// Timing starts before path resolution here, unlike the other actions.
		DateTime startTs = DateTime.UtcNow;

		string distDir = Path.Combine(ErDataDir.Dist, CcDictsDirName, sourceLang);
		// inFile defaults to the bare prefix with no .db3 appended, resolved against
		// Dist/cc_dicts/<sourceLang>.
		string inFilePath = Helper.ResolveFilePath(inFile, distDir);
		// This is the only caller shown here that passes true as the second argument. The same
		// path is later reported as the save location, so the fix writes to inFilePath.
		Helper.RenameToNextNumberedNameIfApplicable(inFilePath, true);
		string refFilePath = Helper.ResolveFilePath(refFile, distDir);

		CcDictBuilder builder = new CcDictBuilder(_ioC);
		// A null fields value gives an empty array; "a,b" gives ["a", "b"].
		string[] fieldNames = fields != null ? fields.Split(',') : [];
		await builder.FixCcDict(inFilePath, refFilePath, fieldNames, ct);

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{inFilePath}'");
		if (builder.ExistingItemCount > 0) {
			ConEx.Warn($"{builder.ExistingItemCount:N0} items existed");
		}

		TimeSpan elapsed = DateTime.UtcNow - startTs;

		ConEx.EmInfo($"Elapsed: {elapsed}, {builder.InputItemCount / elapsed.TotalHours:N0} words/hr");
	}

	[Action]
	[Help("Retrieve data from LLM and build CC dict from word list")]
	public async Task BuildCcDict(string sourceLang, string targetLangs, string outFile = CcDictPrefix,
			string? logFile = null, string? rawFile = null,
			string? wordListFile = null, string startWord = "", string endWord = "",
			int limit = -1, string endPoint = "http://localhost:1234/v1", CancellationToken ct = default) {
		wordListFile ??= $"{CcDictPrefix}_{sourceLang}.txt";
		string srcDir = Path.Combine(ErDataDir.Mid, "wordlist");
		string wordListFilePath = Helper.ResolveFilePath(wordListFile, srcDir);

		string workingDir = Path.Combine(ErDataDir.Working, CcDictsDirName, sourceLang);
		// Unlike the batch and TSV actions, these databases go to the working folder and skip the
		// rename helper.
		string[] outFilePaths = targetLangs.Split(',')
				.Select(targetLang => {
					return Helper.ResolveFilePath($"{outFile}_{sourceLang}_{targetLang}.db3", workingDir);
				})
				.ToArray();

		logFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.log.md";
		string logFilePath = Helper.ResolveFilePath(logFile, workingDir);
		rawFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.raw.tsv";
		string rawFilePath = Helper.ResolveFilePath(rawFile, workingDir);
		DateTime startTs = DateTime.UtcNow;

		// The endpoint goes to the builder constructor; the default points at a local server
		// address.
		CcDictBuilder builder = new CcDictBuilder(_ioC, endPoint);
		// startWord, endWord and limit are passed through unchanged; their defaults are empty
		// strings and -1.
		await builder.BuildCcDict(sourceLang, targetLangs.Split(','), wordListFilePath, outFilePaths, logFilePath,
				rawFilePath, startWord, endWord, noLemma: (sourceLang != targetLangs), noIpa: (sourceLang != targetLangs),
				noPos: (sourceLang != targetLangs),
				limit,
				ct: ct);

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{string.Join(", ", outFilePaths)}'");
		// NoDefItemCount is reported only by the two LLM-retrieval actions.
		if (builder.NoDefItemCount > 0) {
			ConEx.Warn($"{builder.NoDefItemCount:N0} items without definition");
		}

		if (builder.ExistingItemCount > 0) {
			ConEx.Warn($"{builder.ExistingItemCount:N0} items existed");
		}

		TimeSpan elapsed = DateTime.UtcNow - startTs;
		ConEx.EmInfo($"Elapsed: {elapsed}, {builder.InputItemCount / elapsed.TotalHours:N0} words/hr");
	}

	[Action]
	[Help("Retrieve data from LLM and build CC dict from word list")]
	public async Task RetrieveWords(string sourceLang, string targetLangs, string outFile = CcDictPrefix,
			string? logFile = null, string? rawFile = null,
			string? wordListFile = null, string startWord = "", string endWord = "",
			int limit = -1, string endPoint = "http://localhost:1234/v1", CancellationToken ct = default) {
		wordListFile ??= $"{CcDictPrefix}_{sourceLang}.txt";
		string srcDir = Path.Combine(ErDataDir.Mid, "wordlist");
		string wordListFilePath = Helper.ResolveFilePath(wordListFile, srcDir);

		string workingDir = Path.Combine(ErDataDir.Working, CcDictsDirName, sourceLang);
		// The same database paths as BuildCcDict are computed, but RetrieveWords does not receive
		// them; they appear only in the summary message.
		string[] outFilePaths = targetLangs.Split(',')
				.Select(targetLang => {
					return Helper.ResolveFilePath($"{outFile}_{sourceLang}_{targetLang}.db3", workingDir);
				})
				.ToArray();

		logFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.log.md";
		string logFilePath = Helper.ResolveFilePath(logFile, workingDir);
		rawFile ??= $"{CcDictPrefix}_{sourceLang}_{targetLangs.Replace(',', '-')}.raw.tsv";
		string rawFilePath = Helper.ResolveFilePath(rawFile, workingDir);

		DateTime startTs = DateTime.UtcNow;

		CcDictBuilder builder = new CcDictBuilder(_ioC, endPoint);
		// Output goes to the log and raw files; the raw TSV is the one CheckRawFile and
		// BuildCcDictFromTsv read by default.
		await builder.RetrieveWords(sourceLang, targetLangs.Split(','), wordListFilePath,
				logFilePath, rawFilePath, startWord, endWord, noLemma: (sourceLang != targetLangs),
				noIpa: (sourceLang != targetLangs), noPos: (sourceLang != targetLangs),
				limit,
				ct: ct);

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{string.Join(", ", outFilePaths)}'");
		if (builder.NoDefItemCount > 0) {
			ConEx.Warn($"{builder.NoDefItemCount:N0} items without definition");
		}

		if (builder.ExistingItemCount > 0) {
			ConEx.Warn($"{builder.ExistingItemCount:N0} items existed");
		}

		TimeSpan elapsed = DateTime.UtcNow - startTs;
		ConEx.EmInfo($"Elapsed: {elapsed}, {builder.InputItemCount / elapsed.TotalHours:N0} words/hr");
	}

	[Action]
	[Help("Extract root words from Hunspell dic file")]
	public void ExtractRootWords(string lang = "en",
			string? outFile = null,
			string? dictDir = null, string? dictFile = null,
			int limit = -1, CancellationToken ct = default) {
		// Without dictDir, the dictionary root is
		// resources/3rdparty/wooorm_dictionaries/dictionaries under ErDataDir.Root.
		if (dictDir == null) {
			dictDir = Path.Combine(ErDataDir.Root,
				"resources", "3rdparty", "wooorm_dictionaries", "dictionaries");
		}

		// Matches a folder named exactly lang or starting with lang plus "-" or "_": for "en",
		// folders "en", "en-GB" and "en_US" match but "eng" does not. This runs lazily until the
		// ToList below.
		IEnumerable<string> subDictDirs = Directory.EnumerateDirectories(dictDir)
			.Where(dir => {
				string name = Path.GetFileName(dir);
				return name == lang || name.StartsWith(lang + "-") || name.StartsWith(lang + "_");
			});

		dictFile ??= "index.dic";
		// Each matching folder contributes its own dictFile (default index.dic). With no matching
		// folders the list is empty.
		List<string> dictFilePaths = subDictDirs.Select(x => Helper.ResolveFilePath(dictFile, x)).ToList();
		outFile ??= $"{CcDictPrefix}_{lang}.txt";
		// The word list is written to the root of Working, and its default name
		// "cc_dict_<lang>.txt" matches the default wordListFile that GenBatchFile and BuildCcDict
		// read, although those read from Mid/wordlist.
		string outFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
		Helper.RenameToNextNumberedNameIfApplicable(outFilePath);

		HunspellBuilder builder = new HunspellBuilder(_ioC, dictFilePaths);
		// A synchronous call with no counters printed afterwards.
		builder.ExtractRootWords(outFilePath, limit, ct);

		ConEx.Ln(false);
	}

	[Action]
	[Help("Generate word list from SQLite database file")]
	public void GenWordList(string outFile = "cc_dict_en.txt", string invalidWordsFile = "cc_dict_en-invalid.txt",
			string enZhMidFile = "EnZhMid.db3", int limit = -1, CancellationToken ct = default) {
		// The source SQLite file is read from Mid, while both outputs go to Working.
		string dictFilePath = Helper.ResolveFilePath(enZhMidFile, ErDataDir.Mid);
		string outFilePath = Helper.ResolveFilePath(outFile, ErDataDir.Working);
		Helper.RenameToNextNumberedNameIfApplicable(outFilePath);
		string invalidWordsFilePath = Helper.ResolveFilePath(invalidWordsFile, ErDataDir.Working);
		// Both output files pass through the rename helper before the builder writes either of
		// them.
		Helper.RenameToNextNumberedNameIfApplicable(invalidWordsFilePath);

		EnZhCcDictBuilder builder = new EnZhCcDictBuilder(_ioC, dictFilePath);
		builder.GenWordList(outFilePath, invalidWordsFilePath, limit, ct);

		ConEx.Ln(false);
		ConEx.EmInfo($"{builder.InputItemCount:N0} input items");
		ConEx.EmInfo($"{builder.OutputItemCount:N0} items saved to '{outFilePath}'");
		// The invalid-words file is mentioned only when the builder counted at least one invalid
		// item.
		if (builder.InvalidItemCount > 0) {
			ConEx.Warn($"{builder.InvalidItemCount:N0} invalid items saved to '{invalidWordsFilePath}'");
		}
	}

	/// <summary>
	/// Returns null when ErData_local_working_dir is unset or empty. Otherwise it returns the
	/// absolute path of subDirName under that directory; a variable set to D with "lexicons" gives
	/// the full path of D/lexicons.
	/// </summary>
	private string? GetWorkingDir(string subDirName) {
		string? workingDir = Environment.GetEnvironmentVariable("ErData_local_working_dir");
		if (String.IsNullOrEmpty(workingDir)) {
			return null;
		}

		return Path.GetFullPath(Path.Combine(workingDir, subDirName));
	}

	/// <summary>
	/// Resolution order: the argument if non-empty, then the "lexicons" folder under the
	/// environment working directory, and otherwise it prints an error and returns null.
	/// </summary>
	private string? CheckWorkingLexiconsDir(string? workingLexiconDir) {
		if (!String.IsNullOrEmpty(workingLexiconDir)) {
			return workingLexiconDir;
		}

		workingLexiconDir = GetWorkingDir("lexicons");
		if (!String.IsNullOrEmpty(workingLexiconDir)) {
			return workingLexiconDir;
		}

		ConEx.Error("workingLexiconDir not set.");
		return null;
	}
}
