/*
 * Declares a disposable store of ExsId entities looked up by text or iid and written one at a time
 * or in bulk, plus a factory that opens one store per database file.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;
public interface IExsIdDs : IDisposable
{
    int Count();
    IEnumerable<ExsIdEntity> FindAll();
    ExsIdEntity? FindOneByText(string text);
    ExsIdEntity? FindByIid(long iid);
    void InitTable();
    ExsIdEntity CreateOrUpdate(ExsIdEntity entity);
    bool CreateOrUpdateAll(IEnumerable<ExsIdEntity> entities);
    void Vacuum();
}
public interface IExsIdDsFactory
{
    IExsIdDs CreateDs(string dbFilePath);
}
