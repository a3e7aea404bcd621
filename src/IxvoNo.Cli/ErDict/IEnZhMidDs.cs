/*
 * Declares a disposable store of EnZhMid entities looked up by lw or iid and written one at a time
 * or in bulk, plus a factory that opens one store per database file.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;
public interface IEnZhMidDs : IDisposable
{
    int Count();
    IEnumerable<EnZhMidEntity> FindAll();
    EnZhMidEntity? FindOneByLw(string lw);
    EnZhMidEntity? FindByIid(long iid);
    void InitTable();
    EnZhMidEntity CreateOrUpdate(EnZhMidEntity entity);
    bool CreateOrUpdateAll(IEnumerable<EnZhMidEntity> entities);
    void Vacuum();
}
public interface IEnZhMidDsFactory
{
    IEnZhMidDs CreateDs(string dbFilePath);
}
