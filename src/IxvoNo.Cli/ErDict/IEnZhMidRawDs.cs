/*
 * Declares a disposable store of raw EnZhMid entities looked up by lw or iid and written one at a
 * time or in bulk, plus a factory that opens one store per database file path.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;
public interface IEnZhMidRawDs : IDisposable
{
    int Count();
    IEnumerable<EnZhMidRawEntity> FindAll();
    EnZhMidRawEntity? FindOneByLw(string lw);
    EnZhMidRawEntity? FindByIid(long iid);
    void InitTable();
    EnZhMidRawEntity CreateOrUpdate(EnZhMidRawEntity entity);
    bool CreateOrUpdateAll(IEnumerable<EnZhMidRawEntity> entities);
    void Vacuum();
}
public interface IEnZhMidRawDsFactory
{
    IEnZhMidRawDs CreateDs(string dbFilePath);
}
