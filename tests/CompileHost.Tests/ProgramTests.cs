/*
 * Runs the CompileHost program in-process by invoking its entry point with argument arrays and
 * capturing what it prints, then checks the exit code, the output text and the DLL it writes. The
 * arguments go in this order: comma-joined source files, system reference folder, target file,
 * target name, and an optional user reference folder. Each test writes its C# sources into its own
 * temporary directory, which is deleted when the test is disposed.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace CompileHost.Tests
{
    // One class, so no two tests swap Console's output at the same time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The folder of the runtime's core library, passed as the system reference folder so that
        /// compiled sources can resolve framework types.
        /// </summary>
        static readonly string SystemReferences = Path.GetDirectoryName(typeof(object).Assembly.Location);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh directory and
        /// repeated names such as a.cs never collide.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("compilehost-").FullName;

        /// <summary>
        /// The delete is recursive, so it also removes subfolders that tests create, such as out
        /// and user.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter and restores it in finally, even if the entry point
        /// throws; the entry point's return value becomes the exit code.
        /// </summary>
        static (int Code, string Output) Run(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                int code = (int)Assembly.Load("CompileHost").EntryPoint.Invoke(null, new object[] { args });
                return (code, output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void SeveralSourcesCompileIntoALoadableDllWithItsPdb()
        {
            string a = Write("a.cs", "public static class A { public static int F() => B.G() * 2; }");
            string b = Write("b.cs", "public static class B { public static int G() => 21; }");
            string target = Path.Combine(dir, "out", "Lib.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(target));

            // Both sources travel as one comma-joined argument.
            var (code, output) = Run(a + "," + b, SystemReferences, target, "Lib");

            Assert.Equal(0, code);
            Assert.Contains("Compile succeeded", output);
            // The PDB is expected beside the DLL, with the same base name.
            Assert.True(File.Exists(Path.Combine(dir, "out", "Lib.pdb")));
            // Loading from bytes rather than from the path keeps the file unlocked, so Dispose can
            // delete the directory.
            Assembly lib = Assembly.Load(File.ReadAllBytes(target));
            // B.G() returns 21 and A.F() doubles it to 42, which proves the two files compiled
            // together.
            Assert.Equal(42, lib.GetType("A").GetMethod("F").Invoke(null, null));
        }

        [Fact]
        public void UserReferenceFolderSuppliesTypes()
        {
            string userReferences = Path.Combine(dir, "user");
            Directory.CreateDirectory(userReferences);
            string helper = Write("helper.cs", "public static class Helper { public static int Value => 7; }");
            // Helper.dll is written straight into the user folder, so that folder alone can supply
            // the Helper type.
            Assert.Equal(0, Run(helper, SystemReferences, Path.Combine(userReferences, "Helper.dll"), "Helper").Code);
            string user = Write("user.cs", "public static class User { public static int F() => Helper.Value; }");
            string target = Path.Combine(dir, "User.dll");

            Assert.Equal(0, Run(user, SystemReferences, target, "User", userReferences).Code);
            // The same compile without the fifth argument fails, so Helper could only have come
            // from the user folder.
            var (code, output) = Run(user, SystemReferences, target, "User");
            Assert.Equal(1, code);
            Assert.Contains("The name 'Helper' does not exist", output);
        }

        [Fact]
        public void CompileErrorIsReportedWithItsPosition()
        {
            string bad = Write("bad.cs", "class X\n{\n    int M() => \"s\";\n}\n");

            var (code, output) = Run(bad, SystemReferences, Path.Combine(dir, "Bad.dll"), "Bad");

            Assert.Equal(1, code);
            Assert.Contains("Compile failed", output);
            // The expected position is the string literal on the third source line.
            Assert.Contains("error: \"Cannot implicitly convert type 'string' to 'int'\" at line: 3, column 15", output);
        }

        [Theory]
        [InlineData("count", "Usage: program")]
        [InlineData("blank sources", "Can not get target file")]
        [InlineData("missing system folder", "Can not get system reference folder")]
        [InlineData("blank target", "Can not get target name")]
        [InlineData("missing user folder", "Can not get user reference folder")]
        [InlineData("empty entry", "Can not get target file")]
        public void WrongArgumentsExitWithTheirMessage(string fault, string message)
        {
            string a = Write("a.cs", "class A { }");
            string b = Write("b.cs", "class B { }");
            string target = Path.Combine(dir, "Out.dll");
            string missing = Path.Combine(dir, "missing");
            // Each case breaks one argument; "empty entry" yields a,,b, whose empty name between
            // commas gets the same message as blank sources.
            string[] args = fault switch
            {
                "count" => new[] { a, SystemReferences, target },
                "blank sources" => new[] { " ", SystemReferences, target, "Out" },
                "missing system folder" => new[] { a, missing, target, "Out" },
                "blank target" => new[] { a, SystemReferences, " ", "Out" },
                "missing user folder" => new[] { a, SystemReferences, target, "Out", missing },
                _ => new[] { a + ",," + b, SystemReferences, target, "Out" },
            };

            var (code, output) = Run(args);

            Assert.Equal(1, code);
            // StartsWith also checks that nothing is printed before the message.
            Assert.StartsWith(message, output);
        }

        [Fact]
        public void ExistingTargetIsReplaced()
        {
            string source = Write("a.cs", "public class A { }");
            // The target starts out as plain text, so a successful load afterwards shows the file
            // was overwritten.
            string target = Write("A.dll", "not an assembly");

            Assert.Equal(0, Run(source, SystemReferences, target, "A").Code);
            Assert.NotNull(Assembly.Load(File.ReadAllBytes(target)).GetType("A"));
        }
    }
}
