namespace Neon.Core.Utils
{
    using System;
    using System.Runtime.Serialization;
    using System.Reflection;

    /// <summary>
    /// Attempts to bind a type to a filled bucket of types, by
    /// matching typeName.
    /// </summary>
    public sealed class AssemblyAgnosticTypeBinder : SerializationBinder
    {
        /// <summary>
        /// Attempts to match <paramref name="typeName"/> with one of the registered types in
        /// the current AppDomain and return it as a Type.
        /// 
        /// If its not found, it attempts to get the type by invoking Type.GetType.
        /// </summary>
        /// <param name="assemblyName">
        /// The name of the Assembly from which the type is trying to bind.
        /// This value is just a suggestion.
        /// </param>
        /// <param name="typeName">
        /// The internal Type name to intialize.
        /// </param>
        /// <returns>
        /// A matching type. Or null if the type cannot be a found.
        /// </returns>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // try to get the type using default binder
            var result = Type.GetType(typeName);

            // failed? 
            if(result == null)
            {
                // look through all registered assemblies.
                foreach(Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    result = a.GetType(typeName);

                    // found a match, break out.
                    if(result != null)
                    {
                        return result;
                    }
                }
            }

            return result;
        }
    }
}
