/*
 * Data-store contract for TextFileEntity: counting, lookup by iid only, table setup, writes and
 * vacuum.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;
public interface ITextFileDs : IDisposable
{
    int Count();
    IEnumerable<TextFileEntity> FindAll();
    TextFileEntity? FindByIid(long iid);
    void InitTable();
    TextFileEntity CreateOrUpdate(TextFileEntity entity);
    bool CreateOrUpdateAll(IEnumerable<TextFileEntity> entities);
    void Vacuum();
}
/// <summary>
/// The caller disposes the store that the factory returns.
/// </summary>
public interface ITextFileDsFactory
{
    ITextFileDs CreateDs(string dbFilePath);
}
