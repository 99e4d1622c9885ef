/*
 * Models a Unity assembly definition whose lowercase property names and defaults are serialized as
 * they stand into .asmdef JSON. The constructor derives the assembly name, SDK references and
 * platform list from a base name, an editor flag and a list of package dependency ids.
 */
using System.Collections.Generic;

namespace VRC.PackageManagement.Core.Types
{
    public class UnityAsmdef
    {
        public string name { get; set; }
        public bool allowUnsafeCode { get; set; }
        public bool overrideReferences { get; set; }
        /// <summary>
        /// The lists start empty so the constructor can add to them without null checks.
        /// </summary>
        public List<string> references { get; set; } = new List<string>();
        public List<string> includePlatforms { get; set; } = new List<string>();
        public List<string> excludePlatforms { get; set; } = new List<string>();
        public bool autoReferenced { get; set; } = true;
        public List<string> precompiledReferences { get; set; } = new List<string>();
        public List<string> defineConstraints { get; set; } = new List<string>();
        public List<string> optionalUnityReferences { get; set; } = new List<string>();

        /// <summary>
        /// Example: name "foo" as an editor def with dependencies ["com.weldaria.avatars"] gives
        /// name "foo.Editor" and references VRC.SDK3A, VRC.SDK3A.Editor, VRC.SDKBase,
        /// VRC.SDKBase.Editor, foo.
        /// </summary>
        public UnityAsmdef(string name, bool isEditorDef = false, List<string> dependencies = null)
        {
            this.name = isEditorDef ? $"{name}.Editor" : name;

            if (dependencies != null)
            {
                var depsAdded = false;
                // The worlds and avatars checks are independent, so a package depending on both
                // gets both SDK references, followed by a single base reference.
                if (dependencies.Contains("com.weldaria.worlds"))
                {
                    depsAdded = true;
                    references.Add("VRC.SDK3");
                    if (isEditorDef) references.Add("VRC.SDK3.Editor");
                }

                if (dependencies.Contains("com.weldaria.avatars"))
                {
                    depsAdded = true;
                    references.Add("VRC.SDK3A");
                    if (isEditorDef) references.Add("VRC.SDK3A.Editor");
                }

                // Base is added once, either because it is a direct dependency or because worlds
                // or avatars implied it; dependencies ["com.weldaria.base"] alone give just
                // VRC.SDKBase, plus VRC.SDKBase.Editor for an editor def.
                if (depsAdded || dependencies.Contains("com.weldaria.base"))
                {
                    references.Add("VRC.SDKBase");
                    if (isEditorDef) references.Add("VRC.SDKBase.Editor");
                }
            }

            // The editor assembly references the runtime one by the unsuffixed name, and is built
            // for the editor only.
            if (isEditorDef)
            {
                // This uses the name parameter, not this.name, so the reference carries no .Editor
                // suffix.
                references.Add(name);
                includePlatforms.Add("Editor");
            }
        }
    }
}
