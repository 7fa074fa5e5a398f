using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

// The tests share the console and the working folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HomesteadPack.Tests
{
    /// <summary>
    /// Runs a test body as a new game process would: with its own copy of the plug-in, the
    /// stand-ins and the start (a new load context), in a new empty working folder. The plug-in
    /// keeps state for the whole process (pieces register once, warnings are given once), so each
    /// test needs its own copy. The body must not capture variables.
    /// </summary>
    internal static class Fresh
    {
        private static readonly string[] Own = { "HomesteadPack", "Stubs", "Example", "HomesteadPack.Tests" };

        public static void Run(Action body)
        {
            string dir = Path.GetDirectoryName(typeof(Fresh).Assembly.Location);
            string cwd = Directory.GetCurrentDirectory();
            TextWriter console = Console.Out;
            string work = Directory.CreateTempSubdirectory("homestead").FullName;
            Directory.SetCurrentDirectory(work);
            try
            {
                MethodInfo m = body.Method;
                Type type = new Context(dir).LoadFromAssemblyPath(typeof(Fresh).Assembly.Location).GetType(m.DeclaringType.FullName, true);
                object target = m.IsStatic ? null
                    : type.GetField("<>9", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) ?? Activator.CreateInstance(type);
                type.GetMethod(m.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(cwd);
                Directory.Delete(work, true);
            }
        }

        private sealed class Context : AssemblyLoadContext
        {
            private readonly string _dir;
            public Context(string dir) { _dir = dir; }

            protected override Assembly Load(AssemblyName name)
                => Array.IndexOf(Own, name.Name) >= 0 ? LoadFromAssemblyPath(Path.Combine(_dir, name.Name + ".dll")) : null;
        }
    }
}
