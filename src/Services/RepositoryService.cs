/*
 * Ensures that the schema for a registered content type exists in a repository. The schema name
 * comes from the content service whose runtime type equals the given type. A missing schema is
 * built by the schema create services, highest Order first, and then saved. Descendant types get a
 * copy of their base schema's columns, optionally reshaped by an initializer named in their
 * SchemaAttribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvavex.Contents;
using Elvavex.Helpers;
using Microsoft.Extensions.Primitives;

namespace Elvavex.Services;

public class RepositoryService
{
    private IEnumerable<ContentBase> contentServices;
    private IEnumerable<ISchemaCreateService> schemaCreateServices;

    public RepositoryService(IEnumerable<ContentBase> contentServices, IEnumerable<ISchemaCreateService> schemaCreateServices)
    {
        this.contentServices = contentServices;
        this.schemaCreateServices = schemaCreateServices;
    }

    public virtual Schema CheckSchema<T>(string repositoryName, bool createIfNotExist = true) where T : ContentBase
    {
        return CheckSchema(repositoryName, typeof(T), createIfNotExist);
    }

    public virtual Schema CheckSchema(string repositoryName, Type type, bool createIfNotExist = true)
    {
        var schema = getSchemaFromContentType(repositoryName, type);
        // A null from AsActual(false) is treated as "not yet stored". With createIfNotExist false,
        // the unsaved schema object is returned instead.
        if (schema.AsActual(false) == null && createIfNotExist)
        {
            schema = GetResourceSchema(schema);
            if (schema == null)
            {
                // Null means no create service offers a definition, so nothing is saved.
                return null;
            }
            schema.Save();
        }
        return schema.AsActual(false) ?? schema;
    }

    private Schema getSchemaFromContentType(string repositoryName, Type type)
    {
        // Types must match exactly: a subclass of a registered content type finds no service and
        // yields null.
        var service = contentServices.FirstOrDefault(it => it.GetType() == type);
        if (service != null)
        {
            var repository = new Repository(repositoryName);
            return new Schema(repository, service.SchemaName);
        }
        return null;
    }


    public virtual Schema GetResourceSchema(Schema dummy)
    {
        // Example: with services of Order 5 and 1, the 5 is asked first and the 1 only if the
        // first returns null.
        foreach (var serv in schemaCreateServices.OrderByDescending(it => it.Order))
        {
            var schema = serv.CreateSchema(dummy);
            if (schema != null)
                return schema;
        }
        return null;
    }

    public virtual Schema CheckDescendantSchema<B,T>(string repositoryName) where B: ContentBase where T:B 
        => CheckDescendantSchema(repositoryName, typeof(B), typeof(T) );


    public virtual Schema CheckDescendantSchema(string repositoryName, Type baseType, Type descendant)
    {
        var descendantSchema = getSchemaFromContentType(repositoryName, descendant);
        if(descendantSchema == null)
            throw new Exception("Schema for descendant type '" + descendant + "' is not registered.");
        // An existing descendant schema is returned untouched; base columns are copied only when
        // the descendant schema is created.
        if (descendantSchema.AsActual(false) != null)
            return descendantSchema.AsActual(false);

        var baseSchema = getSchemaFromContentType(repositoryName, baseType);
        baseSchema = baseSchema.AsActual(false) == null ? GetResourceSchema(baseSchema) : baseSchema.AsActual(false);
        // Columns are deep-cloned so that later edits to the descendant schema leave the base
        // schema's columns unchanged.
        descendantSchema.Columns = new(baseSchema.Columns.Select(it => it.DeepClone()));
        var attr = Helpers.ReflectionHelper.GetAttribute<SchemaAttribute>(descendant);
        if (attr != null && attr.SchemaInitialization != null)
        {
            // The initializer type needs a public parameterless constructor for
            // Activator.CreateInstance, and its result replaces the schema that is saved.
            var schema = (ISchemaInitialization)Activator.CreateInstance(attr.SchemaInitialization);
            descendantSchema = schema.Initialize(descendantSchema);
        }
        descendantSchema.Save();

        return descendantSchema.AsActual(false);
    }
}
