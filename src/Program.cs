/*
 * Compiles a comma-separated list of C# source files into a debug-build DLL with a portable PDB
 * beside it, using Roslyn. Main validates four or five arguments and deletes any existing output
 * file. It then builds a compilation referencing the system folder's DLLs, adds one syntax tree
 * per source path, and adds the optional user folder's DLLs. GetReference gathers references from
 * a folder, and FormatErrorMessage turns each diagnostic into one line. Main returns 0 only when
 * emit succeeds and 1 on every other path.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace CompileHost
{
    class Program
    {
        #region compile C#

        static int Main(string[] args)
        {
            // args[0] the target source files, seperated by ','
            // args[1] the folder where reference dlls are under
            // args[2] target output name
            // args[3] assembly name
            // args[4] optional user reference folder
            if (args.Length < 4 || args.Length > 5)
            {
                Console.WriteLine("Usage: program [source file] [system reference folder] [target name] [assembly name] [[options] user reference folder]");
                return 1;
            }

            // The outer catch turns any exception thrown below, such as File.OpenRead failing on a
            // missing source path, into a printed message and exit code 1.
            try
            {
                // handle optional
                bool useUserReferences = false;

                // Only the whole list is checked here; each path in it is checked in the loop
                // below.
                if (String.IsNullOrWhiteSpace(args[0]))
                {
                    Console.WriteLine("Can not get target file: {0}", args[0]);
                    return 1;
                }

                if (String.IsNullOrWhiteSpace(args[1]) || !Directory.Exists(args[1]))
                {
                    Console.WriteLine("Can not get system reference folder: {0}", args[1]);
                    return 1;
                }

                if (String.IsNullOrWhiteSpace(args[2]))
                {
                    Console.WriteLine("Can not get target name: {0}", args[2]);
                    return 1;
                }

                // A fifth argument must name an existing folder; its references are added after
                // the source trees.
                if (args.Length == 5)
                {
                    if (String.IsNullOrWhiteSpace(args[4]) || !Directory.Exists(args[4]))
                    {
                        Console.WriteLine("Can not get user reference folder: {0}", args[4]);
                        return 1;
                    }

                    useUserReferences = true;
                }

                // start compile
                if (File.Exists(args[2]))
                {
                    try
                    {
                        // If the file cannot be deleted, for example because it is in use, the run
                        // stops with exit code 1 before anything is compiled.
                        File.Delete(args[2]);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Can not remove existing target file: {0}\n", args[2]);
                        Console.WriteLine("Error details: {0}\n", ex.Message);
                        Console.WriteLine("Please delete it manually before continue");
                        return 1;
                    }
                }

                var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
                    .WithOptimizationLevel(OptimizationLevel.Debug);

                var compilation = CSharpCompilation.Create(assemblyName: args[3])
                    .WithOptions(options)
                    .AddReferences(GetReference(args[1]));

                // Each comma-separated entry becomes one syntax tree. An empty entry, such as the
                // one a trailing comma in "a.cs," produces, aborts with exit code 1. Spaces around
                // entries are not trimmed.
                foreach (string path in args[0].Split(new char[] { ',' }))
                {
                    if (String.IsNullOrWhiteSpace(path))
                    {
                        Console.WriteLine("Can not get target file: {0}", args[0]);
                        return 1;
                    }

                    SyntaxTree syntaxTree = null;
                    using (FileStream stream = File.OpenRead(path))
                    {
                        // The text is read as UTF-8 with a SHA-1 checksum. The path is stored in
                        // the tree so that diagnostics and the PDB can name the file.
                        syntaxTree = CSharpSyntaxTree.ParseText(
                            text: SourceText.From(stream, Encoding.UTF8, checksumAlgorithm: SourceHashAlgorithm.Sha1),
                            options: new CSharpParseOptions(documentationMode: DocumentationMode.Parse),
                            path: path);
                    }

                    if(null == syntaxTree)
                    {
                        Console.WriteLine("Can not read target file: {0}", path);
                        return 1;
                    }

                    compilation = compilation.AddSyntaxTrees(syntaxTree);
                }
                

                if (useUserReferences)
                {
                    compilation = compilation.AddReferences(GetReference(args[4]));
                }
                
                // The PDB name replaces everything from the last dot, so "out/Lib.dll" gives
                // "out/Lib.pdb". With no dot, LastIndexOf returns -1, Substring throws, and the
                // outer catch returns 1.
                var pdbFile = args[2].Substring(0, args[2].LastIndexOf(".")) + ".pdb";
                // Both streams are opened before emitting, so both files exist afterwards whether
                // or not the compile succeeds.
                using (FileStream dllStream = new FileStream(args[2], FileMode.Create), pdbStream = new FileStream(pdbFile, FileMode.Create))
                {
                    var result = compilation.Emit(dllStream, pdbStream,
                                         options: new EmitOptions(
                                             debugInformationFormat: DebugInformationFormat.PortablePdb));

                    if (result.Success)
                    {
                        Console.WriteLine("Compile succeeded");
                        return 0;
                    }
                    else
                    {
                        Console.WriteLine("Compile failed\n");
                        // Diagnostics may include warnings as well as errors; each non-blank one
                        // gets the same "error:" prefix.
                        foreach (Diagnostic diag in result.Diagnostics)
                        {
                            string msg = FormatErrorMessage(diag);
                            if(!String.IsNullOrWhiteSpace(msg))
                            {
                                Console.WriteLine("error: {0}", msg);
                            }                            
                        }

                        return 1;
                    }
                }            
            }
            catch(Exception ex)
            {
                Console.WriteLine("compile host exist with error: {0}", ex.ToString());
                return 1;
            }
        }
        
        /// <summary>
        /// A missing folder yields an empty set rather than an exception. Only top-level files
        /// whose names end in ".dll" (case-sensitive) are used.
        /// </summary>
        private static IEnumerable<MetadataReference> GetReference(string folder)
        {
            HashSet<MetadataReference> references = new HashSet<MetadataReference>();
            if (!Directory.Exists(folder))
            {
                return references;
            }

            foreach(string file in Directory.GetFiles(folder))
            {
                if (file.EndsWith(".dll"))
                {
                    references.Add(MetadataReference.CreateFromFile(file));
                }
            }

            return references;
        }

        private static string FormatErrorMessage(Diagnostic diagnostic)
        {
            StringBuilder errorMsg = new StringBuilder();
            string msg = diagnostic.GetMessage();
            if(String.IsNullOrWhiteSpace(msg))
            {
                return null;
            }

            errorMsg.AppendFormat("\"{0}\" ", msg);
            if (diagnostic != null && diagnostic.Location != null)
            {
                FileLinePositionSpan lineSpan = diagnostic.Location.GetLineSpan();

                if (lineSpan.IsValid)
                {
                    errorMsg.AppendFormat("at line: {0}, column {1}", lineSpan.StartLinePosition.Line + 1, lineSpan.StartLinePosition.Character);
                }
                else
                {
                    errorMsg.Append(" at line: 0, column 0");
                }
            }

            return errorMsg.ToString();
        }

        #endregion compile C#
    }
}
