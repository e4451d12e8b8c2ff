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

        // Stand-in only: the loader, in place of Unity's asset import. Reads the .uxml at path.
        public static VisualTreeAsset FromFile(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.name = Path.GetFileNameWithoutExtension(path);
            asset._root = XDocument.Load(path).Root;
            asset._directory = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (XElement template in asset._root.Elements().Where(e => e.Name.LocalName == "Template"))
            {
                string src = ((string)template.Attribute("src") ?? string.Empty).Split('?')[0].Replace("project://database/", string.Empty);
                string file = Path.Combine(asset._directory, src);
                asset._templates[(string)template.Attribute("name")] = FromFile(File.Exists(file) ? file : Path.Combine(asset._directory, Path.GetFileName(src)));
            }
            return asset;
        }

        public TemplateContainer Instantiate() => CloneTree();

        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            foreach (XElement child in _root.Elements())
            {
                VisualElement element = Build(child);
                if (element != null)
                {
                    target.Add(element);
                }
            }
        }

        private VisualElement Build(XElement node)
        {
            string tag = node.Name.LocalName;
            if (tag is "Style" or "Template")
            {
                return null;
            }
            VisualElement element;
            if (tag == "Instance")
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
            foreach (XElement child in node.Elements())
            {
                VisualElement built = Build(child);
                if (built != null)
                {
                    element.Add(built);
                }
            }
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
                    if (text.Replace(" ", string.Empty).Contains("display:none"))
                    {
                        element.style.display = DisplayStyle.None;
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
