/*
 * Data-store contract for BingMidWebExsEntity: counting, lookup by word or iid, table setup,
 * single and bulk writes, and vacuum.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;
public interface IBingMidWebExsDs : IDisposable
{
    int Count();
    IEnumerable<BingMidWebExsEntity> FindAll();
    BingMidWebExsEntity? FindOneByWord(string word);
    BingMidWebExsEntity? FindByIid(long iid);
    void InitTable();
    BingMidWebExsEntity CreateOrUpdate(BingMidWebExsEntity entity);
    bool CreateOrUpdateAll(IEnumerable<BingMidWebExsEntity> entities);
    void Vacuum();
}
/// <summary>
/// A factory creates one disposable store for each database file path.
/// </summary>
public interface IBingMidWebExsDsFactory
{
    IBingMidWebExsDs CreateDs(string dbFilePath);
}
