// A stand-in for the serializer factory Stride's assembly processor generates into the BrileTec
// simulation assembly (BrileTec.Social's factory adds this module), written from that caller.
using System.Reflection;
using Stride.Core.Reflection;
using Stride.Core.Serialization;

namespace Stride.Core.DataSerializers
{
    public static class BrileTec_SimulationSerializerFactory
    {
        /// <summary>
        /// Runs when this module is loaded and registers the assembly's serializer set; the
        /// stand-in's types are written by their own binary writers, so the set is empty.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializerAttribute]
        internal static void Initialize()
        {
            var assemblySerializers = new AssemblySerializers(typeof(BrileTec_SimulationSerializerFactory).GetTypeInfo().Assembly);
            assemblySerializers.Profiles["Default"] = new AssemblySerializersPerProfile();
            DataSerializerFactory.RegisterSerializationAssembly(assemblySerializers);
            AssemblyRegistry.Register(typeof(BrileTec_SimulationSerializerFactory).GetTypeInfo().Assembly, AssemblyCommonCategories.Engine);
        }
    }
}
