// Post-build step for Mono (part of the stand-in for the web part framework that Mono's System.Web
// lacks): points an assembly's references to exactly the types that the stand-in assembly holds,
// from System.Web to the stand-in, and to nothing else.
// Usage: Retarget <assembly to rewrite> <stand-in assembly>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

class Program
{
    static int Main(string[] args)
    {
        AssemblyDefinition standIn = AssemblyDefinition.ReadAssembly(args[1]);
        HashSet<string> types = new HashSet<string>(standIn.MainModule.Types.Where(t => t.IsPublic).Select(t => t.FullName));
        byte[] image = File.ReadAllBytes(args[0]);
        using (AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(image)))
        {
            ModuleDefinition module = assembly.MainModule;
            AssemblyNameReference target = module.AssemblyReferences.FirstOrDefault(r => r.Name == standIn.Name.Name);
            int count = 0;
            foreach (TypeReference type in module.GetTypeReferences())
            {
                if (type.Scope.Name == "System.Web" && types.Contains(type.FullName))
                {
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
            Console.WriteLine("Retarget: " + count + " type reference(s) of " + Path.GetFileName(args[0]) + " now point at " + standIn.Name.Name);
        }
        return 0;
    }
}
