/*
 * At module load, registers this assembly's serializer modules and an empty default profile with
 * the Stride serializer factory, then registers the assembly with the assembly registry under the
 * engine category.
 */
using System.Reflection;
using Stride.Core;
using Stride.Core.Diagnostics;
using Stride.Core.Serialization;
using Stride.Core.Reflection;
namespace Stride.Core.DataSerializers
{
    [global::System.Runtime.CompilerServices.CompilerGenerated]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("SerializationCode", "1.0.0.0")]
    public static class BrileTec_SocialSerializerFactory
    {
        /// <summary>
        /// The runtime calls this once when the module loads, before other code in the module runs,
        /// so registration needs no explicit call.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializerAttribute]
        internal static void Initialize()
        {
            var assemblySerializers = new AssemblySerializers(typeof(BrileTec_SocialSerializerFactory).GetTypeInfo().Assembly);
            // The module holding the simulation serializer factory is added alongside this
            // assembly's own.
            assemblySerializers.Modules.Add(typeof(BrileTec_SimulationSerializerFactory).Module);
            assemblySerializers.Profiles["Default"] = new AssemblySerializersPerProfile();
            DataSerializerFactory.RegisterSerializationAssembly(assemblySerializers);
            // Register assembly
            AssemblyRegistry.Register(typeof(BrileTec_SocialSerializerFactory).GetTypeInfo().Assembly, AssemblyCommonCategories.Engine);
        }
    }
}
