using System;
using System.Reflection;

namespace VelvoVo.ZenneLor.AR
{
  public static class EnumExtension
  {
    /// <summary>
    /// Returns a string representation of the enum value -- using a Description
    /// attribute if one exists, the constant name if not.
    /// </summary>
    public static string GetDescription(this Enum value)
    {
      // Get the Type of value
      Type type = value.GetType();

      // Get name of value
      string name = Enum.GetName(type, value);
      if (name == null) { return default; }

      // Get field of name
      FieldInfo field = type.GetField(name);
      if (field == null) { return default; }

      // Return Description attribute if one exists, else return name
      if (Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute))
          is System.ComponentModel.DescriptionAttribute attribute) { return attribute.Description; }
      return name;
    }
  }
}
