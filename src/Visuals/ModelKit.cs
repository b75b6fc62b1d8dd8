using System.Collections.Generic;
using UnityEngine;

namespace ItemDrawers.Visuals
{
    /// <summary>
    /// Materials, meshes and colliders for the procedural models, made from what the game has loaded.
    /// </summary>
    internal static class ModelKit
    {
        /// <summary>Everything the last build created, so a new build can release it.</summary>
        private static readonly List<Object> Created = new List<Object>();

        internal static void ReleaseCreated()
        {
            // A Unity object destroyed elsewhere compares equal to null and is skipped. Clear
            // makes a second call a no-op.
            foreach (Object created in Created)
                if (created != null) Object.Destroy(created);
            Created.Clear();
        }

        /// <summary>The material of the first of the named prefabs that has one, or null.</summary>
        internal static Material FindMaterial(ZNetScene scene, params string[] prefabs)
        {
            foreach (string name in prefabs)
            {
                // Names the scene does not know are skipped. The first match in argument order
                // wins.
                var renderer = scene.GetPrefab(name)?.GetComponentInChildren<MeshRenderer>(true);
                if (renderer != null && renderer.sharedMaterial != null) return renderer.sharedMaterial;
            }
            return null;
        }

        /// <summary>The dark wood of the vanilla chest, or a plain dark brown one when it is missing.</summary>
        internal static Material DarkWood(ZNetScene scene)
        {
            // A material found on a game prefab is shared and not kept, so ReleaseCreated never
            // destroys it. Only the fallback copy is kept.
            return FindMaterial(scene, "piece_chest_wood", "piece_chest")
                ?? Painted(new Material(Shader.Find("Standard")), "garnelio_darkwood", new Color(0.28f, 0.19f, 0.12f));
        }

        /// <summary>A named copy tinted with the colour, keeping its texture.</summary>
        internal static Material Tinted(Material source, string name, Color color)
        {
            // Every copy is recorded through Keep, so the next ReleaseCreated destroys it. Nothing
            // should hold one past a rebuild.
            var material = Keep(new Material(source) { name = name });
            material.color = color;
            return material;
        }

        /// <summary>A named copy in the plain colour, without its texture.</summary>
        internal static Material Painted(Material source, string name, Color color)
        {
            var material = Tinted(source, name, color);
            // The tint is applied first; clearing the texture leaves just the colour.
            material.mainTexture = null;
            return material;
        }

        /// <summary>A named plain copy in the colour, with its metallic and smoothness.</summary>
        internal static Material Metal(Material source, string name, Color color, float metallic, float smoothness)
        {
            var material = Painted(source, name, color);
            // These are the Standard shader's property names.
            material.SetFloat("_Metallic", metallic);
            material.SetFloat("_Glossiness", smoothness);
            return material;
        }

        /// <summary>Turns the builder into a named child of the model with that mesh and material; an empty builder adds nothing.</summary>
        internal static void Emit(Transform model, string name, MeshBuilder builder, Material material)
        {
            // An empty builder creates no object and no mesh, and adds nothing to Created.
            if (builder.IsEmpty) return;
            // The part takes the model's layer, so it renders and collides like the rest of the
            // model.
            var part = new GameObject(name) { layer = model.gameObject.layer };
            part.transform.SetParent(model, false);
            // The mesh is kept for release on the next build. The material passed in belongs to
            // the caller and is not kept here.
            part.AddComponent<MeshFilter>().sharedMesh = Keep(builder.Build(name));
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>A child with a box collider at that centre, size and rotation.</summary>
        internal static BoxCollider AddBoxCollider(Transform parent, Vector3 center, Vector3 size, Quaternion rotation)
        {
            var go = new GameObject("collider") { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;
            var collider = go.AddComponent<BoxCollider>();
            collider.size = size;
            return collider;
        }

        private static T Keep<T>(T created) where T : Object
        {
            Created.Add(created);
            return created;
        }
    }
}
