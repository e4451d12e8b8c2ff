// Stand-in for Unity's UnityEngine.UIElements.VisualTreeAsset (Unity is not on this machine): a UXML template read from a file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class VisualTreeAsset : ScriptableObject
    {
        private const string UiNamespace = "UnityEngine.UIElements";

        private XElement _root;
        private string _directory;
        private readonly Dictionary<string, VisualTreeAsset> _templates = new Dictionary<string, VisualTreeAsset>();
        private readonly Dictionary<string, StyleSheet> _sheets = new Dictionary<string, StyleSheet>();

        // Stand-in only: the loader, in place of Unity's asset import. Reads the .uxml at path.
        public static VisualTreeAsset FromFile(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(path);
            asset._root = XDocument.Load(path).Root;
            asset._directory = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (XElement template in asset._root.Elements().Where(e => e.Name.LocalName == "Template"))
            {
                asset._templates[(string)template.Attribute("name")] = FromFile(asset.Resolve((string)template.Attribute("src")));
            }
            foreach (XElement style in asset._root.Descendants().Where(e => e.Name.LocalName == "Style"))
            {
                string src = (string)style.Attribute("src") ?? string.Empty;
                if (!asset._sheets.ContainsKey(src))
                {
                    asset._sheets[src] = StyleSheet.FromFile(asset.Resolve(src));
                }
            }
            return asset;
        }

        // src is relative to the .uxml (project:// form too); when missing there, the file of that name beside it.
        private string Resolve(string src)
        {
            src = (src ?? string.Empty).Split('?')[0].Replace("project://database/", string.Empty);
            string file = Path.Combine(_directory, src);
            return File.Exists(file) ? file : Path.Combine(_directory, Path.GetFileName(src));
        }

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target) => AddChildren(_root, target);

        // Builds the child elements into parent; a <Style> child attaches its sheet to parent.
        private void AddChildren(XElement node, VisualElement parent)
        {
            foreach (XElement child in node.Elements())
            {
                if (child.Name.LocalName == "Style")
                {
                    StyleSheet sheet = _sheets[(string)child.Attribute("src") ?? string.Empty];
                    parent.StyleSheets ??= new List<StyleSheet>();
                    if (!parent.StyleSheets.Contains(sheet))
                    {
                        parent.StyleSheets.Add(sheet);
                    }
                }
                else if (child.Name.LocalName != "Template")
                {
                    parent.Add(Build(child));
                }
            }
        }

        private VisualElement Build(XElement node)
        {
            VisualElement element;
            if (node.Name.LocalName == "Instance")
            {
                string id = (string)node.Attribute("template");
                element = _templates[id].CloneTree();
            }
            else
            {
                element = Create(node.Name);
            }
            foreach (XAttribute attribute in node.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.LocalName == "value"))
            {
                Apply(element, attribute.Name.LocalName, attribute.Value);
            }
            AddChildren(node, element);
            return element;
        }

        // ui:Label is UnityEngine.UIElements.Label; other tags name their type in full (prefix namespace + tag).
        private static VisualElement Create(XName name)
        {
            string ns = name.NamespaceName;
            string fullName = name.LocalName.Contains('.') ? name.LocalName
                : ns.Length == 0 || ns == UiNamespace ? UiNamespace + "." + name.LocalName
                : ns + "." + name.LocalName;
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type))
            {
                Debug.LogWarning($"UXML: no element type for <{name.LocalName}>; using a VisualElement");
                return new VisualElement();
            }
            return (VisualElement)Activator.CreateInstance(type);
        }

        // UXML attributes map to properties by name: low-value -> lowValue.
        private static void Apply(VisualElement element, string attribute, string text)
        {
            switch (attribute)
            {
                case "template":
                    return;
                case "class":
                    foreach (string cls in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        element.AddToClassList(cls);
                    }
                    return;
                case "style":
                    // Of an inline style, this stub applies only display:none and display:flex,
                    // while Unity applies every inline USS property, such as width or color.
                    string inline = text.Replace(" ", string.Empty);
                    if (inline.Contains("display:none") || inline.Contains("display:flex"))
                    {
                        element.style.display = inline.Contains("display:none") ? DisplayStyle.None : DisplayStyle.Flex;
                    }
                    return;
                case "enabled":
                    element.SetEnabled(bool.Parse(text));
                    return;
                case "placeholder-text" when element is ITextEdition edition:
                    edition.placeholder = text;
                    return;
                case "password":
                    attribute = "isPasswordField";
                    break;
                case "readonly":
                    attribute = "isReadOnly";
                    break;
                case "mask-character":
                    attribute = "maskChar";
                    break;
            }
            string property = string.Concat(attribute.Split('-').Select((part, i) => i == 0 ? part : char.ToUpperInvariant(part[0]) + part.Substring(1)));
            PropertyInfo info = element.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == property && p.CanWrite && p.SetMethod.IsPublic);
            if (info == null)
            {
                return;
            }
            Type type = info.PropertyType;
            object value = type.IsEnum ? Enum.Parse(type, text.Replace("-", string.Empty), true)
                : type == typeof(char) ? text[0]
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            info.SetValue(element, value);
        }
    }

    // Custom elements declare one; the stand-in loader builds tags by type name instead.
    public class UxmlFactory<TCreatedType> where TCreatedType : VisualElement, new()
    {
    }
}
