/*
 * Data-store contract for BingDictEntryEntity: counting, lookup by word or iid, table setup,
 * single and bulk writes, and vacuum.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;
public interface IBingDictEntryDs : IDisposable
{
    int Count();
    IEnumerable<BingDictEntryEntity> FindAll();
    BingDictEntryEntity? FindOneByWord(string word);
    BingDictEntryEntity? FindByIid(long iid);
    void InitTable();
    BingDictEntryEntity CreateOrUpdate(BingDictEntryEntity entity);
    bool CreateOrUpdateAll(IEnumerable<BingDictEntryEntity> entities);
    void Vacuum();
}
/// <summary>
/// A factory creates one disposable store for each database file path.
/// </summary>
public interface IBingDictEntryDsFactory
{
    IBingDictEntryDs CreateDs(string dbFilePath);
}
