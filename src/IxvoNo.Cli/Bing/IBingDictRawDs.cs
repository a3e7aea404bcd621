/*
 * Declares a disposable data store for raw dictionary entities, read by word or iid and written
 * one at a time or in bulk, plus a factory that opens one store per database file path.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;
public interface IBingDictRawDs : IDisposable
{
    int Count();
    IEnumerable<BingDictRawEntity> FindAll();
    /// <summary>
    /// The result is nullable, so callers must handle a word that has no stored entity.
    /// </summary>
    BingDictRawEntity? FindOneByWord(string word);
    BingDictRawEntity? FindByIid(long iid);
    void InitTable();
    BingDictRawEntity CreateOrUpdate(BingDictRawEntity entity);
    bool CreateOrUpdateAll(IEnumerable<BingDictRawEntity> entities);
    void Vacuum();
}
public interface IBingDictRawDsFactory
{
    IBingDictRawDs CreateDs(string dbFilePath);
}
