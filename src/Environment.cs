using Elvavex.Services;
using System;

namespace Elvavex
{
    /// <summary>
    /// Umožňuje přístup k zaregistrovaným službám a konfiguraci aplikace.
    /// </summary>
    public static class Environment
    {

        /// <summary>
        /// Aktuální nastavené prostředí
        /// </summary>
        public static Environments.IEnvironment Current { get; set; }

        /// <summary>
        /// Vrátí instanci služby požadovaného typu z DI kontejneru.
        /// </summary>
        /// <typeparam name="T">Typ požadované služby.</typeparam>
        /// <param name="scoped">zda pokud neexistuje, má být uložena do scope</param>
        /// <returns>Instance služby.</returns>
        public static T GetService<T>(object key = null, bool scoped = false) => (T)Current.OnResolveService(Current, typeof(T), key, scoped);

        /// <summary>
        /// Vrátí instanci služby požadovaného typu z DI kontejneru.
        /// </summary>
        /// <param name="type">Typ požadované služby.</param>
        /// <param name="scoped">zda pokud neexistuje, má být uložena do scope</param>
        /// <returns>Instance služby.</returns>
        public static object GetService(Type type, object key = null, bool scoped = false) => Current.OnResolveService(Current, type, key, scoped);
     
    }

}
