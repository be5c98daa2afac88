// Stand-in for the Unity engine: asset bundles, read from a text file in the stand-in's own format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    // The bundle file holds one statement a line; blank lines and lines starting with '#' are skipped.
    //   asset <Type> "<name>"     a ScriptableObject (or a Material, given its shader) whose member lines follow, up to "end"
    //   prefab "<name>"           a GameObject hierarchy, up to "end"; inside it:
    //     component <Type>        a component of the current object (an existing one of that type is reused)
    //                             whose member lines follow
    //     object "<name>"         a child object, up to "end"
    //   <member> = <value>        sets a field or property
    // Types are full type names. Values: numbers, true/false, enum names, "text", (x, y[, z[, w]]) for vectors and
    // colours, null, asset "<name>" for another asset of the bundle, ref "<path>" for an object of the same prefab
    // ("" is its root, otherwise a path below it) or, when the member is a component, that object's component.
    public partial class AssetBundle
    {
        private readonly List<AssetDefinition> definitions;
        private readonly Dictionary<AssetDefinition, Object> loaded = new Dictionary<AssetDefinition, Object>();

        private AssetBundle(List<AssetDefinition> definitions)
        {
            this.definitions = definitions;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            // Unity reads a bundle built by its editor and logs an error and returns null for a
            // bad file, whereas here the text is parsed at once and a format error throws
            // InvalidDataException naming the file and line.
            return new AssetBundle(Parse(File.ReadAllLines(path), path)) { name = Path.GetFileName(path) };
        }

        // Each asset is built on its first load; later loads return the same object.
        public T LoadAsset<T>(string name) where T : Object
        {
            var definition = Find(name, typeof(T));
            return definition == null ? null : (T)Load(definition);
        }

        private AssetDefinition Find(string name, Type type) =>
            definitions.FirstOrDefault(definition => string.Equals(definition.Name, name, StringComparison.OrdinalIgnoreCase)
                && type.IsAssignableFrom(definition.Type));

        private Object Load(AssetDefinition definition)
        {
            if (loaded.TryGetValue(definition, out var asset)) return asset;
            var assignments = new List<(object Target, MemberLine Line)>();
            GameObject root = null;
            if (definition.Root != null)
            {
                asset = root = Build(definition.Root, null, assignments);
            }
            else
            {
                var created = Create(definition);
                created.name = definition.Name;
                assignments.AddRange(definition.Members.Where(line => line.Member != "shader").Select(line => ((object)created, line)));
                asset = created;
            }
            // Recorded before the members are set, so assets may refer to each other.
            loaded[definition] = asset;
            foreach (var (target, line) in assignments) Assign(target, line, root);
            return asset;
        }

        private static Object Create(AssetDefinition definition)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(definition.Type)) return ScriptableObject.CreateInstance(definition.Type);
            var shader = definition.Members.FirstOrDefault(line => line.Member == "shader");
            if (definition.Type == typeof(Material) && shader != null) return new Material(Shader.Find(Unquote(shader.Value, shader.Where)));
            throw Error(definition.Where, "cannot create an asset of type " + definition.Type.FullName);
        }

        private static GameObject Build(NodeDefinition node, Transform parent, List<(object Target, MemberLine Line)> assignments)
        {
            var gameObject = new GameObject(node.Name);
            // A prefab is an asset: out of every scene, its scripts get no messages until it is instantiated.
            if (parent == null) gameObject.MarkAsset();
            else gameObject.transform.SetParent(parent, false);
            foreach (var component in node.Components)
            {
                var target = gameObject.GetComponent(component.Type);
                if (target == null) target = gameObject.AddComponent(component.Type);
                assignments.AddRange(component.Members.Select(line => ((object)target, line)));
            }
            foreach (var child in node.Children) Build(child, gameObject.transform, assignments);
            return gameObject;
        }

        private void Assign(object target, MemberLine line, GameObject root)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                var field = type.GetField(line.Member, flags);
                if (field != null)
                {
                    field.SetValue(target, Value(line, field.FieldType, root));
                    return;
                }
                var property = type.GetProperty(line.Member, flags);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(target, Value(line, property.PropertyType, root));
                    return;
                }
            }
            throw Error(line.Where, target.GetType().FullName + " has no settable member " + line.Member);
        }

        private object Value(MemberLine line, Type type, GameObject root)
        {
            string text = line.Value;
            if (text == "null") return null;
            if (text.StartsWith("asset ", StringComparison.Ordinal))
            {
                string assetName = Unquote(text.Substring(6).Trim(), line.Where);
                var definition = Find(assetName, type) ?? throw Error(line.Where, $"no {type.Name} asset \"{assetName}\" in the bundle");
                return Load(definition);
            }
            if (text.StartsWith("ref ", StringComparison.Ordinal))
            {
                if (root == null) throw Error(line.Where, "ref is only allowed inside a prefab");
                string path = Unquote(text.Substring(4).Trim(), line.Where);
                var found = path.Length == 0 ? root.transform : root.transform.Find(path);
                if (found == null) throw Error(line.Where, $"no object \"{path}\" in prefab {root.name}");
                if (type == typeof(GameObject)) return found.gameObject;
                var component = found.GetComponent(type);
                if (component == null) throw Error(line.Where, $"object \"{path}\" has no {type.Name}");
                return component;
            }
            if (type == typeof(string)) return Unquote(text, line.Where);
            try
            {
                if (text.StartsWith("(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal))
                {
                    var numbers = text.Substring(1, text.Length - 2).Split(',')
                        .Select(part => (object)float.Parse(part.Trim(), CultureInfo.InvariantCulture)).ToArray();
                    return Activator.CreateInstance(type, numbers);
                }
                if (type.IsEnum) return Enum.Parse(type, text);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (!(exception is InvalidDataException))
            {
                throw Error(line.Where, $"\"{text}\" is not a {type.Name}: {exception.Message}");
            }
        }

        private sealed class AssetDefinition
        {
            public string Name;
            public Type Type;
            public string Where;
            public readonly List<MemberLine> Members = new List<MemberLine>();
            public NodeDefinition Root;
        }

        private sealed class NodeDefinition
        {
            public string Name;
            public readonly List<ComponentDefinition> Components = new List<ComponentDefinition>();
            public readonly List<NodeDefinition> Children = new List<NodeDefinition>();
        }

        private sealed class ComponentDefinition
        {
            public Type Type;
            public readonly List<MemberLine> Members = new List<MemberLine>();
        }

        private sealed class MemberLine
        {
            public string Member;
            public string Value;
            public string Where;
        }

        private static List<AssetDefinition> Parse(string[] lines, string path)
        {
            var definitions = new List<AssetDefinition>();
            AssetDefinition asset = null;
            var nodes = new Stack<NodeDefinition>();
            List<MemberLine> members = null;
            for (int index = 0; index < lines.Length; index++)
            {
                string where = $"{path}({index + 1})";
                string text = lines[index].Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal)) continue;
                string keyword = text.Split(' ')[0];
                string rest = text.Substring(keyword.Length).Trim();
                if (keyword == "end")
                {
                    if (asset == null) throw Error(where, "end without a block");
                    if (nodes.Count > 1) nodes.Pop();
                    else
                    {
                        definitions.Add(asset);
                        asset = null;
                        nodes.Clear();
                    }
                    members = null;
                }
                else if (keyword == "asset" || keyword == "prefab")
                {
                    if (asset != null) throw Error(where, "an asset starts before the previous one ends");
                    asset = new AssetDefinition { Where = where };
                    if (keyword == "asset")
                    {
                        string typeName = rest.Split(' ')[0];
                        asset.Type = FindType(typeName, where);
                        asset.Name = Unquote(rest.Substring(typeName.Length).Trim(), where);
                        members = asset.Members;
                    }
                    else
                    {
                        asset.Type = typeof(GameObject);
                        asset.Name = Unquote(rest, where);
                        asset.Root = new NodeDefinition { Name = asset.Name };
                        nodes.Push(asset.Root);
                    }
                }
                else if (keyword == "object" || keyword == "component")
                {
                    if (nodes.Count == 0) throw Error(where, keyword + " outside a prefab");
                    if (keyword == "object")
                    {
                        var child = new NodeDefinition { Name = Unquote(rest, where) };
                        nodes.Peek().Children.Add(child);
                        nodes.Push(child);
                        members = null;
                    }
                    else
                    {
                        var component = new ComponentDefinition { Type = FindType(rest, where) };
                        if (!typeof(Component).IsAssignableFrom(component.Type)) throw Error(where, rest + " is not a component");
                        nodes.Peek().Components.Add(component);
                        members = component.Members;
                    }
                }
                else
                {
                    int equals = text.IndexOf('=');
                    if (equals < 0) throw Error(where, "expected a statement or <member> = <value>");
                    if (members == null) throw Error(where, "a member line outside an asset or component");
                    members.Add(new MemberLine { Member = text.Substring(0, equals).Trim(), Value = text.Substring(equals + 1).Trim(), Where = where });
                }
            }
            if (asset != null) throw Error(asset.Where, "the asset has no end");
            return definitions;
        }

        private static string Unquote(string text, string where)
        {
            if (text.Length < 2 || text[0] != '"' || text[text.Length - 1] != '"') throw Error(where, "expected a quoted text: " + text);
            var builder = new StringBuilder();
            for (int i = 1; i < text.Length - 1; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length - 1) i++;
                builder.Append(text[i]);
            }
            return builder.ToString();
        }

        private static Type FindType(string name, string where) =>
            typeof(Object).Assembly.GetType(name)
            ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name)).FirstOrDefault(type => type != null)
            ?? throw Error(where, "unknown type " + name);

        private static InvalidDataException Error(string where, string message) => new InvalidDataException(where + ": " + message);
    }
}
