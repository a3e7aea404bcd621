using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WeCantSpell.Hunspell;
using IxvoNo.Internal.File;

namespace IxvoNo.Cli.ErDict
{
    /// <summary>
    /// A helper for building and extracting Hunspell
    /// </summary>
    public class HunspellBuilder
    {
        private readonly IReadOnlyList<string> _dictFilePaths;
        /// <summary>
        /// CTor
        /// </summary>
        public HunspellBuilder(IServiceProvider ioC, IReadOnlyList<string> dictFilePaths)
        {
            _dictFilePaths = dictFilePaths;
            IoC = ioC;
        }

        /// <summary>
        /// IoC
        /// </summary>
        public IServiceProvider IoC { get; }

        /// <summary>
        /// Extracts RootWords from Hunspell dict files (.dic), save results to a text file
        /// </summary>
        /// <param name="outFilePath">path of the output text file, one word per line, sorted</param>
        /// <param name="limit">
        /// -1 - indefinitely, 0 - not returning anything, any other positive number - bound number of words to extract.
        /// NOTE! MAY BE LESS THAN YOU EXPECT - DUPLICATES ARE SKIPPED!
        /// </param>
        /// <param name="ct"></param>
        public void ExtractRootWords(string outFilePath, int limit=-1, CancellationToken ct = default)
        {
            // A limit of 0 returns before anything is written, so no output file is created.
            if (limit == 0)
            {
                return;
            }

            var roots = new List<string>();
            foreach (string dictFilePath in _dictFilePaths)
            {
                ct.ThrowIfCancellationRequested();

                var wordList = WordList.CreateFromFiles(dictFilePath);
                // A negative limit takes every root word in this file.
                int take = limit >= 0 ? limit : wordList.RootWords.Count();
                IEnumerable<string> roots1 = wordList.RootWords.Take(take);
                roots.AddRange(roots1);
                // Duplicates are removed after each file, so the limit counts unique words. For
                // example, with a limit of 100, a file giving 100 words of which 20 repeat leaves
                // 80, and the next file is read.
                roots = roots.Distinct().ToList();//get rid of possible duplicates

                if (limit > 0 && roots.Count >= limit)
                {
                    // A single file can add up to `limit` words, so the overshoot is cut here.
                    roots = roots.Take(limit).ToList();
                    break;
                }
            }

            FileEx.EnsureFolderExists(Path.GetDirectoryName(outFilePath)!);
            // The output is sorted regardless of the order in the source files.
            File.WriteAllLines(outFilePath, roots.Order());
        }
    }
}
