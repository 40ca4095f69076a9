/*
 * Loads assemblies that the runtime cannot find from resources embedded in this assembly. Activate
 * subscribes HandleAssemblyResolve to AppDomain.AssemblyResolve, and Deactivate unsubscribes it.
 * Both check isActive under syncRoot, so repeated calls add or remove the handler only once. When
 * the event fires, the handler looks for a resource named after the requested assembly plus ".dll"
 * and loads it from its bytes.
 */
using System;
using System.Linq;
using System.Reflection;


namespace Traeger
    {
    /// <summary>
    ///     Resolves selectively included and embedded assemblies from byte-source resources.
    /// </summary>
    /// <threadsafety
    ///     static="true"
    ///     instance="false"
    /// />
    static class AssemblyResolver
        {
        #region Constants with Explicit Values -- not enumerations


        #endregion Constants with Explicit Values -- not enumerations


        #region Events

        #endregion Events


        #region Operators

        #endregion Operators


        #region Type-Scope Fields


        #endregion Type-Scope Fields


        #region Type-Scope Properties


        #endregion Type-Scope Properties


        #region Type-Scope Constructors


        #endregion Type-Scope Constructors


        #region Type-Scope Methods




        #endregion Type-Scope Methods


        #region Fields


        /// <summary>
        /// True exactly while the handler is subscribed. Writes happen under syncRoot, but IsActive
        /// reads it without the lock.
        /// </summary>
        static bool isActive;
        static object syncRoot = new object();

        #endregion Fields


        #region Properties

        public static bool IsActive
            {
            get { return isActive; }
            }


        #endregion Properties


        #region Constructors

        #endregion Constructors


        #region Methods implementing/overriding Interface

        #endregion Methods implementing/overriding Interface


        #region Methods

        /// <summary>
        /// A second call does nothing, so the handler is never subscribed twice.
        /// </summary>
        public static void Activate ()
            {
            lock( syncRoot )
                {
                if( !isActive )
                    {
                    AppDomain.CurrentDomain.AssemblyResolve += HandleAssemblyResolve;
                    isActive = true;
                    }
                }
            }

        
        /// <summary>
        /// Does nothing when the handler is not subscribed.
        /// </summary>
        public static void Deactivate ()
            {
            lock( syncRoot )
                {
                if( isActive )
                    {
                    AppDomain.CurrentDomain.AssemblyResolve -= HandleAssemblyResolve;
                    isActive = false;
                    }
                }
            }


        #endregion Methods


        #region Type-Scope Nested Types


        #endregion Type-Scope Nested Types


        #region Methods

        private static Assembly HandleAssemblyResolve (
            object sender,
            ResolveEventArgs args
            )
            {
            Assembly resolvedAssembly = null;
            // Only the simple name is compared, so version, culture and public key token are
            // ignored. "Newtonsoft.Json, Version=..., Culture=neutral, ..." looks for the resource
            // "Newtonsoft.Json.dll".
            var requiredAssembly = new AssemblyName( args.Name );
            // Resources are taken from the assembly holding this code, not from the one that made
            // the request.
            var thisAssembly = Assembly.GetExecutingAssembly();
            var manifestResourceNames = thisAssembly.GetManifestResourceNames();

            // The resource named the requested name plus ".dll" is loaded; with no match the
            // handler returns null and the runtime keeps looking or fails the load.
            foreach( var resourceName in manifestResourceNames ) 
                {
                // The comparison is exact and case-sensitive against the whole resource name, so a
                // name with a prefix added to the file name does not match.
                if( resourceName == requiredAssembly.Name + ".dll" )
                    {
                    using( var stream = thisAssembly.GetManifestResourceStream( resourceName ) ) 
                        {
                        var data = new byte[ stream.Length ];
                        stream.Read( data, 0, data.Length );
                        // The assembly is loaded from a byte array, so it has no file location.
                        resolvedAssembly = Assembly.Load( data );
                        }
                    }
                }
            return resolvedAssembly;
            }


        #endregion Methods
        }
    }
