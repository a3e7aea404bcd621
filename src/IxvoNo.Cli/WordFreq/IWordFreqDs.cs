/*
 * Declares a disposable data-access contract for WordFreqEntity records, covering counting,
 * lookup, table setup, batch upsert and vacuuming.
 */
namespace IxvoNo.Cli.WordFreq;

using System;
using System.Collections.Generic;

/// <summary>
/// TWordFreqDs 资源访问层接口
/// </summary>
public interface IWordFreqDs : IDisposable
{
    int Count();
    IEnumerable<WordFreqEntity> FindAll();
    WordFreqEntity? FindOneByLw(string lw);
    void InitTable();
    /// <summary>
    /// Only a batch upsert is offered here, with no single-entity form.
    /// </summary>
    bool CreateOrUpdateAll(IEnumerable<WordFreqEntity> entities);
    void Vacuum();
}
