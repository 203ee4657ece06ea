using System;
using System.Reflection;

namespace VelleDex.IssueManager
{
    /// <summary>
    /// Reflection helper class, used to dynamically call methods of other projects
    /// </summary>
    public static class ReflectionHelper
    {
        /// <summary>
        /// Dynamically create the instance of the class (based on the full name of the class).
        /// </summary>
        /// <param name="fullClassName"> The full name of the class (including the namespace, e.g., “ProjectB.MyClass”)</param>
        /// <param name="constructorParams"> Constructor parameters (if the class has parameters in its constructor)</param>
        /// <returns> Class Instance</returns>
        public static object CreateInstance(string fullClassName, params object[] constructorParams)
        {
            if (string.IsNullOrEmpty(fullClassName))
            {
                throw new ArgumentNullException(nameof(fullClassName));
            }

            // Load type (compatible with referenced assembly types and dynamically loaded assembly types)
            Type type = Type.GetType(fullClassName) ?? Assembly.GetExecutingAssembly().GetType(fullClassName) ?? FindInLoadedAssemblies(fullClassName);

            if (type == null)
            {
                throw new TypeLoadException($"Type not found：{fullClassName}");
            }

            try
            {
                // Dynamically creating instances
                return Activator.CreateInstance(type, constructorParams);
            }
            catch (MissingMethodException)
            {
                // Only MissingMethodException is translated. Exceptions thrown by the constructor
                // itself propagate to the caller.
                throw new InvalidOperationException($"类 {fullClassName} 没有匹配参数类型的构造函数");
            }
        }

        private static Type FindInLoadedAssemblies(string fullClassName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = assembly.GetType(fullClassName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Dynamically create the class instance (generic version, automatically cast the type).
        /// </summary>
        /// <typeparam name="T"> The type of the target instance</typeparam>
        public static T CreateInstance<T>(string fullClassName, params object[] constructorParams)
        {
            object instance = CreateInstance(fullClassName, constructorParams);
            // A wrong T surfaces as InvalidCastException after the instance has already been
            // constructed.
            return (T)instance;            
        }
    }
}
