/*
 * Resolves MVC services by asking a MEF composition container first and falling back to another
 * resolver, composing fallback results into the container so their imports are filled too. The
 * fallback resolver, the container and the first instance built are static and shared by every
 * instance; each is set once, by the first constructor call that finds it null. StaticFactory
 * builds them on first use, then registers the new resolver as MVC's current resolver. Lookup
 * errors are raised to ELMAH and the caller gets null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Mvc;
using Elmah;
using EC.Data.Sql;

namespace EC.Composition
{
    /// <summary>
    /// Custom dependency resolver for the MVC framework.
    /// Supports MEF for plugin instantiation.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IDependencyResolver))]
    [Export(typeof(CompositionDependencyResolver))]
    public class CompositionDependencyResolver : IDependencyResolver
    {
        private static IDependencyResolver defaultDependencyResolver;
        private static CompositionContainer container;
        private static IDependencyResolver staticFactory;
        
        /// <summary>
        /// Sets no state, so an instance created through MEF uses the container and fallback stored
        /// by the first catalog constructor.
        /// </summary>
        [ImportingConstructor]
        public CompositionDependencyResolver()
        {
        }
        
        /// <summary>
        /// Falls back to the resolver MVC has current when this runs.
        /// </summary>
        public CompositionDependencyResolver(ComposablePartCatalog catalog)
            : this(catalog, DependencyResolver.Current)
        {
        }

        public CompositionDependencyResolver(ComposablePartCatalog catalog, IDependencyResolver defaultDependencyResolver)
        {
            // Later instances never replace a stored value, so a second catalog or fallback passed
            // in is ignored.
            if(CompositionDependencyResolver.defaultDependencyResolver == null)
            {
                CompositionDependencyResolver.defaultDependencyResolver = defaultDependencyResolver;
            }

            if(container == null)
            {
                container = new CompositionContainer(catalog);
            }

            if (ReferenceEquals(staticFactory, null))
            {
                staticFactory = this;
            }
        }

        /// <summary>
        /// The first read builds and registers the container; every later read returns the first
        /// instance built.
        /// </summary>
        public static IDependencyResolver StaticFactory
        {
            get
            {
                BuildContainer();
                return staticFactory;
            }
        }

        /// <summary>
        /// Returns the static container, so all instances share it.
        /// </summary>
        public CompositionContainer Container
        {
            get
            {
                return container;
            }
        }

        public object GetService(Type serviceType)
        {
            try
            {
                // Materialised so the export list is queried once; the first export's value is
                // only created when Value is read.
                List<Lazy<object, object>> service = container.GetExports(serviceType, null, null).ToList();
                if (service.Any())
                {
                    // If we can find the part in the MEF container, just return it.
                    return service.First().Value;
                }
                
                // If not, we try the default Resolver.
                object defaultResolved = defaultDependencyResolver.GetService(serviceType);
                // A null result is passed back unchanged, which MVC takes as "not registered" and
                // then creates the type itself.
                if (defaultResolved != null)
                {
                    // We found it and we compose the parts so that dependencies flow all over.
                    container.ComposeParts(defaultResolved);
                }

                return defaultResolved;

            }
            catch(ReflectionTypeLoadException ex)
            {
                // Both handlers report to ELMAH and return null, so the caller cannot tell a
                // failure from a missing service.
                ErrorSignal.FromCurrentContext().Raise(ex);
                return null;
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                // Same order as GetService: every MEF export if any match, otherwise the fallback
                // resolver's results.
                List<Lazy<object, object>> services = container.GetExports(serviceType, null, null).ToList();
                if (services.Any())
                {
                    // If we can find the part in the MEF container, just return it.
                    return services.Select(e => e.Value).AsEnumerable();
                }
                
                // If not, we try the default Resolver.
                IEnumerable<object> defaultResolvedServices = defaultDependencyResolver.GetServices(serviceType).ToList();
                // Each resolved service is composed, as GetService composes the one it resolves.
                container.ComposeParts(defaultResolvedServices.ToArray());
                return defaultResolvedServices;
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Capture all loading exceptions.
                var sb = new StringBuilder();
                if (ex.LoaderExceptions != null)
                {
                    ex.LoaderExceptions.ToList().ForEach(c => sb.AppendLine(c.Message));
                }

                // Joins each loader exception's message on its own line, with the original
                // exception kept as the inner exception.
                ErrorSignal.FromCurrentContext().Raise(new Exception(sb.ToString(), ex));
                // Returns null, not an empty sequence.
                return null;
            }
            catch (Exception ex)
            {
                ErrorSignal.FromCurrentContext().Raise(ex);
                return null;
            }
        }

        private static void BuildContainer()
        {
            // Only the first call builds anything.
            if (!ReferenceEquals(staticFactory, null))
            {
                return;
            }

            // The catalog covers only the assembly that defines ECModelContext.
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(ECModelContext).Assembly));

            // The constructor stores itself as the static factory. Current is read before
            // SetResolver replaces it; in the other order the fallback would be this resolver
            // itself and a miss would recurse.
            var dependencyResolver = new CompositionDependencyResolver(catalog, DependencyResolver.Current);
            DependencyResolver.SetResolver(dependencyResolver);
        }
    }
}
