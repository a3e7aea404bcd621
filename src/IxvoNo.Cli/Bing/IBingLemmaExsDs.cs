/*
 * Declares a disposable data store of lemma example entities, with a factory that opens one store
 * per database file path; lemma lookups come in a single-result form and a multi-result form.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;
public interface IBingLemmaExsDs : IDisposable
{
    int Count();
    IEnumerable<BingLemmaExsEntity> FindAll();
    BingLemmaExsEntity? FindOneByLemma(string lemma);
    /// <summary>
    /// Returns a sequence rather than one nullable entity, so a single lemma may match several
    /// records.
    /// </summary>
    IEnumerable<BingLemmaExsEntity> FindByLemma(string lemma);
    BingLemmaExsEntity? FindByIid(long iid);
    void InitTable();
    BingLemmaExsEntity CreateOrUpdate(BingLemmaExsEntity entity);
    bool CreateOrUpdateAll(IEnumerable<BingLemmaExsEntity> entities);
    void Vacuum();
}
public interface IBingLemmaExsDsFactory
{
    IBingLemmaExsDs CreateDs(string dbFilePath);
}
