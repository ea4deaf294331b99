/*
 * Turns repository schemas into C# source, compiles it with Roslyn, loads the assembly into the
 * default load context and registers the generated types for dependency injection.
 * GenerateAssembly drives the flow. It reuses a dll cached beside this assembly when that file is
 * newer than every schema file. Otherwise it compiles GenerateCode output, one entity class per
 * schema, plus GenerateContextCode, a DbContext with a DbSet per schema. References come from the
 * runtime's trusted platform assemblies, and a failed compile throws an exception naming the first
 * error.
 */
using Elvavex.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elvavex.Persistency;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis.CSharp;
using System.Reflection;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Loader;
using System.Diagnostics;

namespace Elvavex.Contents.CodeGenerator;

public class RepositoryCodeGenerator
{
    /// <summary>
    /// Shared by every instance, because the cache file depends on the repository name and not on
    /// the generator instance.
    /// </summary>
    static object locker = new object();
    /// <summary>
    /// When false, nothing is written to disk: each call compiles into memory and loads the result
    /// from there.
    /// </summary>
    public static bool UseFileAssembly = true;
    public Assembly GenerateAssembly(string repositoryName, Func<Schema, ContentBase> resolveContent, IServiceCollection services, params Schema[] schemas)
    {
        lock (locker)
        {
            // The cache file sits beside this assembly and is named _DbContext_ plus the
            // repository name, so each repository has one dll that later calls reuse or replace.
            var path = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "_DbContext_" + repositoryName + ".dll");
            var fileInfo = new FileInfo(path);
            var cached = false;
            if (fileInfo.Exists)
            {
                // With no schemas the newest change is DateTime.MinValue, so any existing dll
                // counts as newer than its schemas.
                var lastChangedFile = schemas.Any() ? schemas
                                            .Select(it => new FileInfo(it.GetFilePath<Schema>()))
                                            .Max(it => it.LastWriteTime): DateTime.MinValue;
                if (UseFileAssembly && fileInfo.LastWriteTime > lastChangedFile)
                {
                    // This load only checks that the cached dll holds GeneratedContext in a
                    // collectible context that is then unloaded; the dll is then loaded and its
                    // types registered below without compiling it again.
                    var ctx = new AssemblyLoadContext("test_repository", true);
                    using (var stream = new MemoryStream())
                    {
                        try
                        {
                            using (var file = fileInfo.OpenRead())
                            {
                                file.CopyTo(stream);
                                file.Close();
                            }
                            stream.Position = 0;
                            var assembly = ctx.LoadFromStream(stream);
                            assembly.GetTypes().First(it => it.Name == "GeneratedContext");
                            cached = true;
                        }
                        catch
                        {
                            // Any failure while reading or inspecting the cached dll deletes it
                            // and leaves cached false, so the code below compiles a fresh one.
                            fileInfo.Delete();
                        }
                        finally
                        {
                            ctx.Unload();
                            ctx = null;
                        }
                    }
                }
                else
                    fileInfo.Delete();
            }
            // resolveContent may return null, in which case that schema's class derives from
            // ContentBase. ToDictionary throws when two schemas share a name.
            var baseTypes = schemas.ToDictionary(it => it.Name, it => resolveContent(it));

            var repositoryClassName = "Repository_" + repositoryName.FormatAsClassname();
            var ns = "Elvavex.Generated.Contents." + repositoryClassName;

            IEnumerable<SyntaxTree> trees = schemas.Select(it => GenerateCode(it, baseTypes[it.Name], ns))
                .Select(it => CSharpSyntaxTree.ParseText(it));

            trees = trees.Union(new[] { CSharpSyntaxTree.ParseText(GenerateContextCode(ns, repositoryName, schemas)) });

            // Each compilation gets a fresh GUID as its assembly name, and a cached dll keeps the
            // name it was built with.
            var id = Guid.NewGuid().ToString();
            // Assemblies of the non-null base content types are added as references so the
            // generated classes can derive from them.
            CSharpCompilation compilation = CSharpCompilation.Create(id,
                trees.ToArray(),
                getReferences(baseTypes.Values.Where(it => it != null).Select(it => it.GetType().Assembly.GetName().Name).ToArray()),
                options: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            if (UseFileAssembly)
            {
                // A cached dll is used as is, and the compilation built above is emitted only when
                // the cache check did not pass.
                if (!cached)
                using (var file = File.Create(path))
                {
                    var result = compilation.Emit(file);
                    ThrowExceptionIfCompilationFailure(result);
                    file.Flush();
                    file.Close();
                }
                // Loads into the default context from the file's bytes, so the file stays free to
                // be deleted and written again when a schema changes.
                var assembly = AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(File.ReadAllBytes(path)));
                string typeName = "Elvavex.Generated.Contents." + repositoryClassName + ".GeneratedContext";
                var type = assembly.GetType(typeName);
                if (type == null)
                    throw new Exception($"Generated type '{typeName}' not found.");
                // With a null collection the types are only checked and loaded, not registered.
                // Each schema class becomes another ContentBase registration, so resolving all
                // ContentBase services yields every one.
                if (services != null)
                    services.AddTransient(typeof(RepositoryDbContext), type);
                foreach (var schema in schemas)
                {
                    typeName = "Elvavex.Generated.Contents." + repositoryClassName + "." + schema.Name;
                    type = assembly.GetType(typeName);
                    if (type == null)
                        throw new Exception($"Generated type '{typeName}' not found.");
                    if (services != null)
                        services.AddTransient(typeof(ContentBase), type);
                    
                }
                return assembly;
            }
            else
            {
                using (var file = new MemoryStream())
                {
                    var result = compilation.Emit(file);
                    ThrowExceptionIfCompilationFailure(result);
                    file.Seek(0, SeekOrigin.Begin);
                    var assembly = AssemblyLoadContext.Default.LoadFromStream(file);
                    string typeName = "Elvavex.Generated.Contents." + repositoryClassName + ".GeneratedContext";
                    var type = assembly.GetType(typeName);
                    if (type == null)
                        throw new Exception($"Generated type '{typeName}' not found.");
                    if (services != null)
                        services.AddTransient(typeof(RepositoryDbContext), type);
                    foreach (var schema in schemas)
                    {
                        typeName = "Elvavex.Generated.Contents." + repositoryClassName + "." + schema.Name;
                        type = assembly.GetType(typeName);
                        if (type == null)
                            throw new Exception($"Generated type '{typeName}' not found.");
                        if (services != null)
                            services.AddTransient(typeof(ContentBase), type);
                    }

                    return assembly;
                }
            }
        }
    }

    /// <summary>
    /// Builds a GeneratedContext class deriving from RepositoryDbContext. Its constructor passes
    /// the repository name to the base, and it has one DbSet property per schema, named like its
    /// entity class.
    /// </summary>
    public string GenerateContextCode(string nameSpace, string repositoryName, params Schema[] schemas)
    {
        var code = new StringBuilder();

        code.Append($@"
using System;
using Elvavex.Config;
using Elvavex.Contents;
using Elvavex.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace {nameSpace} {{
    

    public class GeneratedContext : RepositoryDbContext {{

        public GeneratedContext() : base(""{repositoryName}"")
        {{

        }}

");
        foreach (var schema in schemas)
            code.AppendLine($@"        public DbSet<{schema.Name}> {schema.Name} {{ get; set; }}");

        code.Append(@"

    }
}
");

        return code.ToString();
    }

    public string GenerateCode(string nameSpace, string repositoryName, string schemaName)
    {
        // Loads the stored repository and schema by name and generates with ContentBase as the
        // base type.
        var repository = new Repository(repositoryName).AsActual();
        var schema = new Schema(repository, schemaName).AsActual();
        return GenerateCode(schema, null, nameSpace);
    }

    public string GenerateCode(Schema schema, ContentBase content, string nameSpace)
    {
        // Priority is one more than the base content's, or 2 for ContentBase. A base with Priority
        // 3 makes the generated class return 4.
        var baseType = content == null ? typeof(ContentBase).FullName : content.GetType().FullName;
        var code = new StringBuilder();
        var priority = content == null ? 2 : content.Priority + 1;

        code.Append($@"
using System;
using Elvavex.Helpers;

namespace {nameSpace} {{
    

    public partial class {schema.Name} : {baseType} {{

        public override int Priority => {priority};

        public {schema.Name}() : base(""{schema.Name}"")
        {{
            base.Repository = ""{schema.RepositoryName}"";
            
        }}

");

        // Columns marked as system fields are skipped with a trace warning. So are columns whose
        // name is already a property of the base content type, so inherited members are not
        // declared twice.
        foreach (var column in schema.Columns)
        {
            if (column.IsSystemField)
            {
                Trace.TraceWarning($"Schema '{schema.Name}' has overrided system column '{column.Name}'. Must be used manually.");
                continue;
            }

            if (content != null && content.GetType().GetProperty(column.Name) != null)
                continue;

            string nullReference = "";
            string colDataType = column.DataType.ToString();
            // Int, Long, Decimal and Bool map to lowercase C# keywords, and DateTime keeps its
            // name; these five get ? when AllowNull is set. Any other DataType is written with its
            // enum name and no ?. For example, a nullable Int column Age becomes public virtual
            // int? Age.
            switch (column.DataType)
            {
                case DataType.Int:
                case DataType.Long:
                case DataType.Decimal:
                case DataType.Bool:
                    colDataType = colDataType.ToLower();
                    nullReference = column.AllowNull ? "?" : "";
                    break;
                case DataType.DateTime:
                    nullReference = column.AllowNull ? "?" : "";
                    break;

            }
            code.AppendLine($@"        public virtual {colDataType}{nullReference} {column.Name} {{ get; set; }}");

        }

        code.Append(@"

    }
}
");

        return code.ToString();
    }

    private void ThrowExceptionIfCompilationFailure(EmitResult result)
    {
        // Only the first error or warning-as-error is reported, in the form id: message;. An
        // unsuccessful result with no such diagnostics throws nothing.
        if (!result.Success)
        {
            var failures = result.Diagnostics.Where(diagnostic =>
                diagnostic.IsWarningAsError ||
                diagnostic.Severity == DiagnosticSeverity.Error).ToList();
            if (failures.Any())
            {
                var firstError = failures.First();
                var id = firstError.Id;
                var message = firstError.GetMessage();
                var formattedMessage = id + ": " + message + ";";
                throw new Exception("Compilation failed, first error is: " + formattedMessage);
            }
        }
    }

    private IReadOnlyCollection<MetadataReference> getReferences(params string[] added)
    {
        // The runtime lists its trusted assemblies as one string joined by the platform path
        // separator. A path is kept when its file name without extension matches a needed name, so
        // names with no matching file are left out and show up later as compile errors.
        var paths = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator);

        var neededAssemblies = new[]
        {
            "System.Runtime",
            "mscorlib",
            "netstandard",
            "System.Private.CoreLib",
            "System.Data.Common",
            "Microsoft.EntityFrameworkCore",
            "Microsoft.EntityFrameworkCore.Relational",
            "Microsoft.EntityFrameworkCore.SqlServer",
            "Elvavex.Core",
            "System.Linq.Expressions",
            "System.Linq.Queryable",
            "Microsoft.Bcl.AsyncInterfaces",
            "System.ComponentModel.TypeConverter"
        }.Union(added);

        var assemblies = paths.Where(p => neededAssemblies.Contains(Path.GetFileNameWithoutExtension(p)));

        return assemblies.Select(p => MetadataReference.CreateFromFile(p)).ToList();


    }
}
