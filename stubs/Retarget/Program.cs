// Post-build step for Mono (part of the stand-ins for what Mono's framework lacks: stubs/WebParts,
// stubs/OleDb): points an assembly's references to exactly the types that each stand-in assembly
// holds at that stand-in, and to nothing else.
// Usage: Retarget <assembly to rewrite> <stand-in assembly>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

class Program
{
    static int Main(string[] args)
    {
        Dictionary<string, AssemblyNameDefinition> standIns = new Dictionary<string, AssemblyNameDefinition>();
        foreach (string path in args.Skip(1))
        {
            AssemblyDefinition standIn = AssemblyDefinition.ReadAssembly(path);
            foreach (TypeDefinition type in standIn.MainModule.Types.Where(t => t.IsPublic)) standIns[type.FullName] = standIn.Name;
        }
        byte[] image = File.ReadAllBytes(args[0]);
        using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(image)))
        {
            ModuleDefinition module = assembly.MainModule;
            int count = 0;
            foreach (TypeReference type in module.GetTypeReferences())
            {
                AssemblyNameDefinition standIn;
                if (standIns.TryGetValue(type.FullName, out standIn) && type.Scope.Name != standIn.Name)
                {
                    AssemblyNameReference target = module.AssemblyReferences.FirstOrDefault(r => r.Name == standIn.Name);
                    if (target == null)
                    {
                        target = AssemblyNameReference.Parse(standIn.FullName);
                        module.AssemblyReferences.Add(target);
                    }
                    type.Scope = target;
                    count++;
                }
            }
            if (count > 0) assembly.Write(args[0]);
            Console.WriteLine("Retarget: " + count + " type reference(s) of " + Path.GetFileName(args[0]) + " now point at the stand-ins");
        }
        return 0;
    }
}
