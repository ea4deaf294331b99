/*
 * Extends DefaultJsonTypeInfoResolver with content and attribute polymorphism modifiers taken from
 * a service collection. Init runs before each GetTypeInfo and GetContentTypes call, but does its
 * work only once per instance. GetOrCreate shares one instance through Current.
 */
using Elvavex.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Elvavex.Serialization
{
    public class ElvavexJsonTypeInfoResolver : DefaultJsonTypeInfoResolver
    {
        public static ElvavexJsonTypeInfoResolver Current { get; set; }

        bool initialized = false;
        IServiceCollection services;

        protected List<Type> contentTypes;

        public ElvavexJsonTypeInfoResolver(IServiceCollection services)
        {
            this.services = services;
        }

        public override JsonTypeInfo GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            this.Init();

            return base.GetTypeInfo(type, options);
        }

        public virtual void Init()
        {
            // The lock keeps a second thread waiting until the first has added the modifiers.
            lock (this)
            if (!initialized)
            {
                // The flag is set under the lock, so only one call adds the modifiers and content
                // types.
                initialized = true;
                this.contentTypes = SerializationHelper.GetContentTypes(services);
                // Modifiers run on each JsonTypeInfo that the base resolver creates afterwards.
                this.Modifiers.Add(SerializationHelper.ConfigureContentPolymorphism(services));
                this.Modifiers.Add(SerializationHelper.ConfigureAttributePolymorphism<PolymorphicSerializationAttribute>(services));
            }
        }

        public virtual List<Type> GetContentTypes()
        {
            Init();
            return this.contentTypes;
        }

        public static IJsonTypeInfoResolver GetOrCreate(IServiceCollection services)
        {
            // Once Current is set, later calls return it and ignore their services argument.
            if (Current == null) Current = new ElvavexJsonTypeInfoResolver(services);

            return Current;
        }
    }
}
