/*
 * Builds the app's configuration and dependency-injection container in the constructor, so a new
 * Startup can resolve controllers at once. The constructor reads the optional appsettings.json
 * from the executable's folder, registers services through ConfigureServices, builds the provider,
 * and then initializes the SQLite native bundle. Every registration is scoped: each factory
 * interface is paired with its implementation, and each controller is registered as itself.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using IxvoNo.Article;
using IxvoNo.Cli.Controllers;
using IxvoNo.Cli.Gutenberg;
using IxvoNo.Cli.Lexicon;
using IxvoNo.Internal.File;
using IxvoNo.Internal.LogProviders;
using IxvoNo.Lexicon;
using IxvoNo.Omw;
using SQLitePCL;

namespace IxvoNo.Cli;

public class Startup
{
    public Startup()
    {
        // The file is optional, so a missing appsettings.json gives an empty configuration rather
        // than an error.
        IConfigurationBuilder builder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

        Configuration = builder.Build();
        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();

        // Sets up SQLitePCL's native provider before the constructor returns, so it is ready
        // before the caller uses Services.
        Batteries_V2.Init();
    }

    public IConfigurationRoot Configuration { get; }
    public IServiceProvider Services { get; set; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddOptions();
        services.AddLogging();

        // The store is built by hand so it gets a null logger, which discards its log output
        // instead of sending it to the console provider.
        services.AddScoped<IFileStore>(_ => new FileStore(NullLogger<FileStore>.Instance));
        services.AddScoped<ILoggerProvider, ConsoleLogProvider>();

        services.AddScoped<IOmwLexiconWriterFactory, OmwLexiconWriterFactory>();
        services.AddScoped<ITextLexiconWriterFactory, TextLexiconWriterFactory>();
        services.AddScoped<IKbaseDictWriterFactory, KbaseDictWriterFactory>();
        services.AddScoped<IKvSqliteLexiconFactory, KvSqliteLexiconFactory>();
        services.AddScoped<IOmwTabParserFactory, OmwTabParserFactory>();
        services.AddScoped<ICeDictParserFactory, CeDictParserFactory>();
        services.AddScoped<IKbookParserFactory, KbookParserFactory>();
        services.AddScoped<IWordTranslatorFactory, WordTranslatorFactory>();

        // Controllers are registered as their own concrete type, so the resolver in Program can
        // request them by type.
        services.AddScoped(typeof(UtilController));
        services.AddScoped(typeof(OmwController));
        services.AddScoped(typeof(LexiconController));
        services.AddScoped(typeof(CorpusController));
        services.AddScoped(typeof(BingDictController));
        services.AddScoped(typeof(EasyReadController));
        services.AddScoped(typeof(WordNetController));
        services.AddScoped(typeof(ErDictController));
        services.AddScoped(typeof(MidDictController));
        services.AddScoped(typeof(DistDictController));
        services.AddScoped(typeof(CcDictController));
        services.AddScoped(typeof(GpController));
    }
}
