/*
 * Checks, through reflection and Harmony, that a set of game methods, fields and structs still
 * have the exact shape and IL bodies this code expects, and publishes the checked members for
 * other code to use. Validate calls Resolve, which looks up every field and method by name and
 * type and throws on any mismatch. Resolve then walks the call graph from a few seed methods to
 * collect every reached method on a fixed set of types. Validate hashes each reached body with
 * Fingerprint and compares it to a stored table. Only when all of that passes are the dependency
 * arrays published and FailureReason cleared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SkadiNet
{
    internal static class CandidateCacheContract
    {
        /// <summary>
        /// Maps a MemberSignature string to the uppercase hex SHA-256 text that Fingerprint must
        /// produce for that member. Every method or constructor that Resolve reaches needs an entry
        /// here, or Validate fails. An entry that is never reached is simply not checked.
        /// </summary>
        private static readonly Dictionary<string, string> Expected = new Dictionary<string, string>
        {
            ["SimulationDistance::Equals(SimulationDistance):System.Boolean:instance"] = "2EB1B556271951DC725ECCCC7E536ED66C2CAB5CB6F836CE99B95FB3ABDF818C",
            ["SimulationDistance::get_FarSimulationDistance():System.Int32:instance"] = "0E75FDF4E773A55D8DEFBB10F481BFB8294EC4914ECCFF901348180C6DF7C509",
            ["SimulationDistance::get_IsClassic():System.Boolean:instance"] = "C6B14236AC0948EC3F06080C7722F6AF320A523A777B1978BC960BED95151995",
            ["SimulationDistance::get_NearSimulationDistance():System.Int32:instance"] = "E10831CA8BCE93AA6D2B16B4A2261022D5A26FF8E33AAABDDD7A4ED04703AE85",
            ["SimulationDistance::get_TotalSimulationDistance():System.Int32:instance"] = "21D8F4A2E129574AB25F33248455882C5FA09FECD585DD900E5E9AC98D9EDDA7",
            ["UnityEngine.Vector3::get_sqrMagnitude():System.Single:instance"] = "C86A1F2457EEF11DE3FB9E500BF81CBF941AE18EBF0C3C21157D8341B5724656",
            ["UnityEngine.Vector3::op_Subtraction(UnityEngine.Vector3,UnityEngine.Vector3):UnityEngine.Vector3:static"] = "F153E34DF71B2A5B2DFD6EB26623088964364C924C4B42CFEB631FB43CB6E2AF",
            ["Utils::FloorToInt(System.Single):System.Int32:static"] = "8AFAA2B3301D5179E0919707F2718C5E9445B2050670B1205B949FACE3B5E564",
            ["Vector2s::Equals(System.Object):System.Boolean:instance"] = "A1620634DD41EF20799137F7211DF5E6354D7303835EB00124E6278AA93DF1FA",
            ["Vector2s::Equals(Vector2s):System.Boolean:instance"] = "4698AE0BBE64C80B9229421E02A20D3DA0685C17208CC4D7941B393D36CF382B",
            ["Vector2s::GetHashCode():System.Int32:instance"] = "855F0D7F75E7378F2F9E373921BCE6D2BA1942D724F1DD6781DC4145E318566D",
            ["ZDO::get_Distant():System.Boolean:instance"] = "A5A4B7B955F5770CD6336D72AD95971889E75EAE12332A35322AE561E39EF468",
            ["ZDOMan::FindDistantObjects(Vector2s,System.Collections.Generic.List`1<ZDO>,System.Collections.Generic.HashSet`1<ZoneSystem+SectorIndex>):System.Void:instance"] = "61A984849C3146CE00DAFF7C04140323CB00C20D9544E8500DDAEF6D0E720149",
            ["ZDOMan::FindObjects(Vector2s,System.Collections.Generic.List`1<ZDO>,System.Collections.Generic.HashSet`1<ZoneSystem+SectorIndex>):System.Void:instance"] = "9FCB790E1ADBE8CA2A65AC32ACD5B2DA351984D502BF9088916F4AA734084B94",
            ["ZDOMan::FindSectorObjects(Vector2s,SimulationDistance,System.Collections.Generic.List`1<ZDO>,System.Collections.Generic.List`1<ZDO>):System.Void:instance"] = "8CC5893CBCB6159A01FF29F6B96B5B60B9A5D64BFBECDBF73B7F4AB3EFBDB09E",
            ["ZNetPeer::GetRefPos():UnityEngine.Vector3:instance"] = "13EB5AA987969C95D28CDA9EC24BA914F943D19DD57E4AA685035F85F4493F82",
            ["ZoneSystem+SectorIndex::GetHashCode():System.Int32:instance"] = "96207D91451817BB42334DDAA32B50031B57BA54B1E915191BC16882C9072136",
            ["ZoneSystem::GetZone(UnityEngine.Vector3):Vector2s:static"] = "CE524EA98DD7B4B219F49F8CB813B916F6B7E619664D6F4B1FEAA055DCCD7D3D",
            ["ZoneSystem::GetZonePos(Vector2s):UnityEngine.Vector3:static"] = "D09686B752A24DC5B92CA20A1EDB90DC262170F95D0E4F198CA11CFB337F5DFE",
            ["ZoneSystem::SectorToIndex(System.Int32,System.Int32):ZoneSystem+SectorIndex:static"] = "D2320236FAD50E3C18771C0430BA23DA3AEE9C24AC8AF2A489FA6DCC966E338E",
            ["ZoneSystem::SectorToIndex(Vector2s):ZoneSystem+SectorIndex:static"] = "BFAE14ECAF4727641EF8F3A8A64B0472019B04341BE07D6AB6BD6F705D818A81",
            ["ZoneSystem::ZonesWithinRadius(Vector2s,Vector2s,System.Int32,System.Boolean):System.Boolean:instance"] = "4358BD658E66F438F31FEEFF9A5767CFE84C76AAFA690A0E8B9C2E84A7541D5B",
            ["ZoneSystem::get_instance():ZoneSystem:static"] = "4EAEDB6D8C53C0563899758F40251D092EB4A01625114E67A4C061DA1DC5B722",
            ["UnityEngine.Vector3::.ctor(System.Single,System.Single,System.Single):void:instance"] = "4BFE3926CAFCA4E91BD13FBAB8594FAFB13D6A39B8DC83E3B84D6ACE6F282BF0",
            ["Vector2s::.ctor(System.Int32,System.Int32):void:instance"] = "99CACD678AFBC6F4C09C441BED77F3B6322467B80BC6A9A084610C23F6D4F56D"
        };
        /// <summary>
        /// DeclaredOnly keeps inherited members out, so Unique and Field only see what the type
        /// itself declares, both public and non-public.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Null after a successful Validate, otherwise the message of the exception that stopped
        /// it.
        /// </summary>
        internal static string FailureReason { get; private set; }
        /// <summary>
        /// These three arrays stay empty until a Validate run passes every check, so readers never
        /// see a partly checked set.
        /// </summary>
        internal static MethodInfo[] ReadDependencies = Array.Empty<MethodInfo>();
        internal static ConstructorInfo[] ReadConstructors = Array.Empty<ConstructorInfo>();
        internal static MethodInfo[] MutationMethods = Array.Empty<MethodInfo>();
        /// <summary>
        /// Resolve assigns these as it goes, and Validate does not clear them, so they are only
        /// known to be consistent after Validate returns true.
        /// </summary>
        internal static FieldInfo NearScratchField, DistantScratchField, VisitedField, ZoneSizeField,
            PeerNetField, PeerPositionField, PeerSimulationField;
        internal static MethodInfo PeerGetRefPos, ZoneGetZone;
        internal static Type ZoneType, SimulationType, ZdoType, SectorIndexType;

        /// <summary>
        /// Returns true only when Resolve succeeds and every reached read method and constructor
        /// matches its stored fingerprint. Any exception, including type-load failures from
        /// Resolve, becomes a false result with FailureReason set.
        /// </summary>
        internal static bool Validate()
        {
            // Clears the published arrays first, so a failed run after an earlier success leaves
            // nothing stale behind.
            ReadDependencies = Array.Empty<MethodInfo>();
            ReadConstructors = Array.Empty<ConstructorInfo>();
            MutationMethods = Array.Empty<MethodInfo>();
            try
            {
                MethodInfo[] reads; ConstructorInfo[] constructors; MethodInfo[] mutations;
                Resolve(out reads, out constructors, out mutations);
                foreach (MethodBase method in reads.Cast<MethodBase>().Concat(constructors))
                {
                    string signature = MemberSignature(method), fingerprint;
                    // A signature missing from Expected and a body whose hash differs are treated
                    // the same way, and the first mismatch stops the whole check.
                    if (!Expected.TryGetValue(signature, out fingerprint) || Fingerprint(method) != fingerprint)
                        throw new InvalidOperationException("Unrecognized raw candidate dependency: " + signature);
                }
                // Mutation methods are published without a fingerprint check; Resolve has already
                // pinned their exact signatures and order.
                ReadDependencies = reads; ReadConstructors = constructors; MutationMethods = mutations;
                FailureReason = null;
                return true;
            }
            catch (Exception ex) { FailureReason = ex.Message; return false; }
        }

        /// <summary>
        /// Throws InvalidOperationException, or TypeLoadException from GetType, on the first
        /// contract mismatch, so it either fills all three outputs or none.
        /// </summary>
        internal static void Resolve(out MethodInfo[] reads, out ConstructorInfo[] constructors,
            out MethodInfo[] mutations)
        {
            Type manager = ReflectionCache.ZDOManType ?? throw new InvalidOperationException("ZDOMan unavailable");
            // Unique requires exactly one method with this name, so an added overload also counts
            // as a contract change.
            MethodInfo candidate = Unique(manager, "FindSectorObjects");
            var parameters = candidate.GetParameters();
            if (candidate.IsStatic || candidate.ReturnType != typeof(void) || parameters.Length != 4)
                throw new InvalidOperationException("FindSectorObjects signature changed");
            ZoneType = parameters[0].ParameterType;
            SimulationType = parameters[1].ParameterType;
            Type zdos = parameters[2].ParameterType;
            // The first and second parameters must be the Vector2s and SimulationDistance structs,
            // and the third and fourth must be the same List<T>. Its element type is taken as the
            // ZDO type below.
            if (ZoneType.FullName != "Vector2s" || SimulationType.FullName != "SimulationDistance" ||
                !ZoneType.IsValueType || !SimulationType.IsValueType || !zdos.IsGenericType ||
                zdos.GetGenericTypeDefinition() != typeof(List<>) || parameters[3].ParameterType != zdos)
                throw new InvalidOperationException("Candidate argument types changed");
            ZdoType = zdos.GetGenericArguments()[0];
            Type zoneSystem = manager.Assembly.GetType("ZoneSystem", true);
            Type peerType = manager.Assembly.GetType("ZNetPeer", true);
            // ZDOPeer is a nested type of the manager type, looked up with both public and
            // non-public visibility.
            Type zdoPeer = manager.GetNestedType("ZDOPeer",
                BindingFlags.Public | BindingFlags.NonPublic) ?? throw new InvalidOperationException("ZDO peer type unavailable");
            // The last argument of Field pins visibility exactly: here these three fields must be
            // non-private, while the manager's scratch fields further down must be private.
            PeerNetField = Field(zdoPeer, "m_peer", peerType, false);
            PeerPositionField = Field(peerType, "m_refPos", typeof(Vector3), false);
            PeerSimulationField = Field(peerType, "m_simulationDistance", SimulationType, false);
            PeerGetRefPos = Exact(peerType, "GetRefPos");
            ZoneGetZone = Exact(zoneSystem, "GetZone", typeof(Vector3));
            if (PeerGetRefPos.IsStatic || PeerGetRefPos.ReturnType != typeof(Vector3) ||
                !ZoneGetZone.IsStatic || ZoneGetZone.ReturnType != ZoneType)
                throw new InvalidOperationException("Peer admission query signature changed");
            // Only public nesting is searched, so a SectorIndex that became non-public yields null
            // and fails the check below.
            SectorIndexType = zoneSystem.GetNestedType("SectorIndex", BindingFlags.Public);
            if (ZdoType.FullName != "ZDO" || SectorIndexType == null || !SectorIndexType.IsValueType)
                throw new InvalidOperationException("Candidate element types changed");
            NearScratchField = Field(manager, "m_tempSectorObjects", zdos, true);
            DistantScratchField = Field(manager, "m_tempToSyncDistant", zdos, true);
            VisitedField = Field(manager, "m_visitedSectorIndices",
                typeof(HashSet<>).MakeGenericType(SectorIndexType), true);
            ZoneSizeField = Field(zoneSystem, "m_zoneSize", typeof(float), false);
            // The results are discarded; these calls only assert that the fields exist with
            // exactly these types and visibility.
            Field(manager, "m_objectsBySector", zdos.MakeArrayType(), true);
            Field(manager, "m_portalObjects",
                typeof(Dictionary<,>).MakeGenericType(SectorIndexType, zdos), true);
            Field(ZoneType, "x", typeof(short), false);
            Field(ZoneType, "y", typeof(short), false);
            Field(SectorIndexType, "Sector", typeof(uint), false);
            // Exact instance-field counts: two on Vector2s, one on SectorIndex, three on
            // SimulationDistance. An added or removed field changes the struct layout and fails
            // here.
            if (ZoneType.GetFields(Declared).Count(field => !field.IsStatic) != 2)
                throw new InvalidOperationException("Candidate key/value struct shape changed");
            if (SectorIndexType.GetFields(Declared).Count(field => !field.IsStatic) != 1)
                throw new InvalidOperationException("Candidate key/value struct shape changed");
            if (SimulationType.GetFields(Declared).Count(field => !field.IsStatic) != 3)
                throw new InvalidOperationException("Candidate key/value struct shape changed");
            if (!typeof(IEquatable<>).MakeGenericType(ZoneType).IsAssignableFrom(ZoneType) ||
                !typeof(IEquatable<>).MakeGenericType(SimulationType).IsAssignableFrom(SimulationType))
                throw new InvalidOperationException("Candidate key/value struct shape changed");
            // These are the three instance fields counted above, each required to be a private
            // field of the stated type.
            Field(SimulationType, "m_nearSimulationDistance", typeof(int), true);
            Field(SimulationType, "m_farSimulationDistance", typeof(int), true);
            Field(SimulationType, "m_classic", typeof(bool), true);
            // Seed methods for the call-graph walk; everything they transitively call on the types
            // in raws is added to the set to be fingerprinted.
            var queue = new List<MethodBase> { candidate, PeerGetRefPos, ZoneGetZone,
                Exact(ZoneType, "Equals", ZoneType), Exact(ZoneType, "Equals", typeof(object)),
                Exact(ZoneType, "GetHashCode"), Exact(SimulationType, "Equals", SimulationType),
                Exact(SectorIndexType, "GetHashCode"),
                Exact(SimulationType, "get_FarSimulationDistance") };
            // Only calls into these types are followed, Vector3 and Utils included. Calls into
            // other types, such as the generic collections, are neither followed nor
            // fingerprinted.
            var raws = new HashSet<Type> { manager, zoneSystem, peerType, ZdoType, ZoneType,
                SimulationType, SectorIndexType, typeof(Vector3), ZoneType.Assembly.GetType("Utils", true) };
            var visited = new HashSet<MethodBase>();
            // The walk is breadth-first. The queue can hold the same method more than once, and
            // the visited set skips repeats, which also ends recursion and call cycles.
            for (int index = 0; index < queue.Count; ++index)
            {
                MethodBase method = queue[index];
                if (!visited.Add(method)) continue;
                // A method without an IL body, such as an extern or abstract one, cannot be
                // fingerprinted, so it fails the contract.
                if (method.GetMethodBody() == null)
                    throw new InvalidOperationException("Dependency body unavailable: " + method);
                foreach (var instruction in PatchProcessor.GetOriginalInstructions(method))
                    if (instruction.operand is MethodBase callee && raws.Contains(callee.DeclaringType))
                        queue.Add(callee);
            }
            // Ordinal sorting by signature gives a stable order no matter the order in which calls
            // were found.
            reads = visited.OfType<MethodInfo>().OrderBy(MemberSignature, StringComparer.Ordinal).ToArray();
            constructors = visited.OfType<ConstructorInfo>().OrderBy(MemberSignature, StringComparer.Ordinal).ToArray();
            string[] expectedMutation = { "AddToSector", "InitialAddToSector", "RemoveFromSector",
                "AddIfPortal", "HandleDestroyedZDO", "ResetSectorArray", "ResetBeforeLoad", "ShutDown",
                "Load", "LoadChunks", "GetPortals" };
            // These are eleven manager methods by unique name plus four ZDO members, fifteen in
            // all. The order here must match expectedSignatures, because the check below compares
            // sequences.
            mutations = expectedMutation.Select(name => Unique(manager, name)).Concat(new[] {
                Exact(ZdoType, "set_Distant", typeof(bool)), Exact(ZdoType, "Init"),
                Exact(ZdoType, "Reset"), Unique(ZdoType, "Initialize") }).ToArray();
            // Every mutation method must be an instance method with an IL body.
            if (mutations.Any(method => method.IsStatic || method.GetMethodBody() == null))
                throw new InvalidOperationException("Mutation boundary changed");
            string[] expectedSignatures =
            {
                "ZDOMan::AddToSector(ZDO,ZoneSystem+SectorIndex):System.Void:instance",
                "ZDOMan::InitialAddToSector(ZDO,ZoneSystem+SectorIndex):System.Void:instance",
                "ZDOMan::RemoveFromSector(ZDO,ZoneSystem+SectorIndex):System.Void:instance",
                "ZDOMan::AddIfPortal(ZDO,System.Int32):System.Void:instance",
                "ZDOMan::HandleDestroyedZDO(ZDOID):System.Void:instance",
                "ZDOMan::ResetSectorArray():System.Void:instance",
                "ZDOMan::ResetBeforeLoad():System.Void:instance",
                "ZDOMan::ShutDown():System.Void:instance",
                "ZDOMan::Load(System.IO.BinaryReader,Version+World):System.Void:instance",
                "ZDOMan::LoadChunks(System.String,FileHelpers+FileSource,Version+World):System.Void:instance",
                "ZDOMan::GetPortals():System.Collections.Generic.Dictionary`2<ZoneSystem+SectorIndex,System.Collections.Generic.List`1<ZDO>>:instance",
                "ZDO::set_Distant(System.Boolean):System.Void:instance",
                "ZDO::Init():System.Void:instance",
                "ZDO::Reset():System.Void:instance",
                "ZDO::Initialize(ZDOID,UnityEngine.Vector3):System.Void:instance"
            };
            // SequenceEqual checks order as well as content, so reordering either list fails even
            // when the same members are present.
            if (!mutations.Select(MemberSignature).SequenceEqual(expectedSignatures))
                throw new InvalidOperationException("Mutation signature contract changed");
        }

        /// <summary>
        /// Throws unless the declared field exists, is an instance field, has exactly fieldType and
        /// has the requested private-ness. For example, a public field fails when isPrivate is
        /// true.
        /// </summary>
        private static FieldInfo Field(Type type, string name, Type fieldType, bool isPrivate)
        {
            FieldInfo field = type.GetField(name, Declared);
            if (field == null || field.IsStatic || field.FieldType != fieldType || field.IsPrivate != isPrivate)
                throw new InvalidOperationException("Field contract changed: " + type.FullName + "." + name);
            return field;
        }

        /// <summary>
        /// Fails on zero matches and on two or more overloads alike.
        /// </summary>
        private static MethodInfo Unique(Type type, string name)
        {
            var methods = type.GetMethods(Declared).Where(method => method.Name == name).ToArray();
            if (methods.Length != 1) throw new InvalidOperationException("Ambiguous/missing method: " + type.FullName + "." + name);
            return methods[0];
        }

        /// <summary>
        /// Matches the exact parameter types; with no types given it finds the parameterless
        /// overload.
        /// </summary>
        private static MethodInfo Exact(Type type, string name, params Type[] parameters)
        {
            return type.GetMethod(name, Declared, null, parameters, null) ??
                throw new InvalidOperationException("Missing method: " + type.FullName + "." + name);
        }

        /// <summary>
        /// Builds a line-based text form of the method's original IL and returns its SHA-256 as 64
        /// uppercase hex characters, the same format Expected uses. Short and long encodings of the
        /// same operation produce the same text, and nop instructions are ignored.
        /// </summary>
        internal static string Fingerprint(MethodBase method)
        {
            List<CodeInstruction> list = PatchProcessor.GetOriginalInstructions(method);
            // Labels point at the index among non-nop instructions. A label placed on a nop gets
            // the index of the next non-nop instruction, because index only advances past real
            // instructions.
            var labels = new Dictionary<Label, int>();
            int index = 0;
            foreach (CodeInstruction instruction in list)
            {
                foreach (Label label in instruction.labels) labels[label] = index;
                if (instruction.opcode != OpCodes.Nop) ++index;
            }
            var text = new StringBuilder(MemberSignature(method)).Append('\n');
            // Each local contributes its type and pinned flag, so changing a local's type changes
            // the hash even when the instructions do not change.
            foreach (LocalVariableInfo local in method.GetMethodBody().LocalVariables)
                text.Append("local:").Append(TypeSignature(local.LocalType)).Append(':')
                    .Append(local.IsPinned).Append('\n');
            foreach (CodeInstruction instruction in list)
            {
                // Exception blocks are written before the nop skip, so a try or catch boundary
                // that sits on a nop is still recorded.
                foreach (ExceptionBlock block in instruction.blocks)
                    text.Append("block:").Append(block.blockType).Append(':')
                        .Append(TypeSignature(block.catchType)).Append('\n');
                if (instruction.opcode == OpCodes.Nop) continue;
                string opcode = instruction.opcode.Name;
                object operand = instruction.operand;
                // Short branches become their long form when the operand is a label, so br.s and
                // br both print as br.
                if (operand is Label || operand is Label[])
                    opcode = opcode.EndsWith(".s", StringComparison.Ordinal) ? opcode.Substring(0, opcode.Length - 2) : opcode;
                // ldc.i4.3 becomes ldc.i4 with operand 3, and ldc.i4.m1 becomes operand -1.
                // ldc.i4.s keeps its own operand, so ldc.i4.s 5 and ldc.i4 5 both print as
                // ldc.i4:5.
                if (opcode.StartsWith("ldc.i4.", StringComparison.Ordinal) && opcode != "ldc.i4.s")
                {
                    operand = opcode == "ldc.i4.m1" ? -1 :
                        int.Parse(opcode.Substring(7), CultureInfo.InvariantCulture);
                    opcode = "ldc.i4";
                }
                else if (opcode == "ldc.i4.s") opcode = "ldc.i4";
                // ldarg.1 becomes ldarg with operand 1, and stloc.0 becomes stloc with operand 0.
                // For a .s form the operand is kept as it is. ldarga.s does not match the ldarg
                // prefix, because the character after ldarg is 'a', not '.'.
                foreach (string prefix in new[] { "ldarg", "ldarga", "starg", "ldloc", "ldloca", "stloc" })
                    if (opcode.StartsWith(prefix + ".", StringComparison.Ordinal))
                    {
                        string suffix = opcode.Substring(prefix.Length + 1);
                        if (suffix != "s") operand = int.Parse(suffix, CultureInfo.InvariantCulture);
                        opcode = prefix;
                        break;
                    }
                text.Append(opcode).Append(':');
                // Label operands print as instruction indexes rather than label identities, so the
                // text stays the same for the same code across loads.
                if (operand is Label) text.Append(labels[(Label)operand]);
                else if (operand is Label[]) text.Append(string.Join(",", ((Label[])operand).Select(label => labels[label])));
                else if (operand is MemberInfo) text.Append(MemberSignature((MemberInfo)operand));
                else if (operand is LocalVariableInfo) text.Append(((LocalVariableInfo)operand).LocalIndex);
                else if (operand is ParameterInfo) text.Append(((ParameterInfo)operand).Position + (!method.IsStatic ? 1 : 0));
                else if (operand is string) text.Append(Convert.ToBase64String(Encoding.UTF8.GetBytes((string)operand)));
                else if (operand != null) text.Append(Convert.ToString(operand, CultureInfo.InvariantCulture));
                text.Append('\n');
            }
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
        }

        /// <summary>
        /// Formats a member as declaringType::name(params):returnType:static or instance, for
        /// example Utils::FloorToInt(System.Single):System.Int32:static. A field prints as
        /// Type::name:fieldType.
        /// </summary>
        internal static string MemberSignature(MemberInfo member)
        {
            if (member is Type) return TypeSignature((Type)member);
            if (member is FieldInfo) { var field = (FieldInfo)member; return TypeSignature(field.DeclaringType) + "::" + field.Name + ":" + TypeSignature(field.FieldType); }
            if (member is MethodBase method)
            {
                // A constructor has no ReturnType, so it prints lowercase void, unlike System.Void
                // for methods; the constructor keys in Expected depend on this.
                string returns = method is MethodInfo info ? TypeSignature(info.ReturnType) : "void";
                return TypeSignature(method.DeclaringType) + "::" + method.Name + "(" +
                    string.Join(",", method.GetParameters().Select(parameter => TypeSignature(parameter.ParameterType))) + "):" +
                    returns + (method.IsStatic ? ":static" : ":instance");
            }
            // Any other metadata operand throws, and inside Fingerprint that ends Validate with a
            // failure.
            throw new InvalidOperationException("Unsupported metadata operand: " + member);
        }

        /// <summary>
        /// Nested types keep the '+' from FullName, for example ZoneSystem+SectorIndex, and generic
        /// types print as their definition plus type arguments, for example
        /// System.Collections.Generic.List`1&lt;ZDO&gt;.
        /// </summary>
        private static string TypeSignature(Type type)
        {
            // Null maps to an empty string, which is what an exception block without a catch type
            // writes.
            if (type == null) return "";
            if (type.IsByRef) return TypeSignature(type.GetElementType()) + "&";
            if (type.IsPointer) return TypeSignature(type.GetElementType()) + "*";
            // Rank is shown as commas: a one-dimensional array prints [], and a rank-2 array
            // prints [,].
            if (type.IsArray) return TypeSignature(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            // An open generic parameter prints by position, such as !0, so that its name does not
            // affect the result.
            if (type.IsGenericParameter) return "!" + type.GenericParameterPosition;
            if (type.IsGenericType) return type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", type.GetGenericArguments().Select(TypeSignature)) + ">";
            return type.FullName;
        }
    }
}
