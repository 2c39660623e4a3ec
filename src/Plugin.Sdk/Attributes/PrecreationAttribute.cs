using System;

namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Помечает класс, создаваемый при запуске плагина
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PrecreationAttribute : Attribute
    {
    }
}
