// The stand-in world that the game loads after the plug-ins: the network, the vanilla prefabs the plug-in needs (the
// wood portal, the wardrobe with a blank placeholder model, the items and crafting stations that costs name, the hammer),
// the object database, the scene, the message display and the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace WardrobePortal.Host
{
    public static class World
    {
        private static readonly string[] Items = { "Wood", "FineWood", "BronzeNails", "Frostwood", "Tar", "BlackMetal", "SurtlingCore", "GreydwarfEye" };
        private static readonly string[] Stations = { "piece_workbench", "forge", "piece_stonecutter", "piece_artisanstation", "blackforge", "piece_magetable" };

        // Loads under one root, which unloads it whole; --server PORT listens and --connect PORT joins a server.
        public static GameObject Load(string[] args)
        {
            var root = new GameObject("_GameMain");
            ZNet net = root.AddComponent<ZNet>();
            int at = Array.IndexOf(args, "--server");
            if (at >= 0) net.StartServer(int.Parse(args[at + 1]));
            at = Array.IndexOf(args, "--connect");
            if (at >= 0) net.Connect(int.Parse(args[at + 1]));
            root.AddComponent<MessageHud>();

            var prefabs = new GameObject("_prefabs");
            prefabs.SetActive(false);
            prefabs.transform.SetParent(root.transform, false);
            GameObject Prefab(string name) => Child(prefabs.transform, name);

            List<GameObject> items = Items.Append("Hammer").Select(name =>
            {
                GameObject item = Prefab(name);
                item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
                return item;
            }).ToList();
            List<GameObject> stations = Stations.Select(name =>
            {
                GameObject station = Prefab(name);
                station.AddComponent<CraftingStation>().m_name = "$" + name;
                return station;
            }).ToList();

            GameObject portal = Prefab("portal_wood");
            portal.AddComponent<ZNetView>();
            portal.AddComponent<Piece>().m_name = "$piece_portal";
            Model(Child(portal.transform, "New"), Quads(-1f, 1f, 0f, 2.5f, 0f, 0f));
            GameObject glow = Child(portal.transform, "TargetFound");
            glow.SetActive(false);
            portal.AddComponent<TeleportWorld>().m_target_found = glow;
            Child(portal.transform, "Trigger").AddComponent<BoxCollider>();

            // The wardrobe's body has its right door, a shelf, a side wall, the back and its left door where Cabinet's cut
            // looks for them; its own door is one more quad.
            GameObject wardrobe = Prefab("piece_wardrobe");
            wardrobe.AddComponent<ZNetView>();
            wardrobe.AddComponent<Piece>().m_name = "$piece_wardrobe";
            Model(Child(wardrobe.transform, "New/blackmetalchest"), Quads(
                -0.6f, 0f, 0.2f, 2.5f, 0.45f, 0.45f,
                0.02f, 0.6f, 0.2f, 2.5f, 0.45f, 0.45f,
                -0.6f, 0.6f, 1.2f, 1.2f, -0.3f, 0.3f,
                0.7f, 0.7f, 0.4f, 2.3f, -0.4f, 0.3f,
                -0.6f, 0.6f, 0.4f, 2.3f, -0.4f, -0.4f));
            Model(Child(wardrobe.transform, "New/Closed/blackmetalchesttop_closed"), Quads(0f, 0.6f, 0.2f, 2.5f, 0.45f, 0.45f));

            items.Last().GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new PieceTable { m_pieces = { portal, wardrobe } };
            Awake<ObjectDB>(root, db => db.m_items = items);
            Awake<ZNetScene>(root, scene => scene.m_prefabs = items.Concat(stations).Append(portal).Append(wardrobe).ToList());
            Player.m_localPlayer = Child(root.transform, "Player").AddComponent<Player>();
            return root;
        }

        // Sets a script up before it wakes, as a scene's saved fields are.
        private static void Awake<T>(GameObject root, Action<T> setup) where T : Component
        {
            GameObject holder = Child(root.transform, typeof(T).Name);
            holder.SetActive(false);
            setup(holder.AddComponent<T>());
            holder.SetActive(true);
        }

        private static GameObject Child(Transform parent, string path)
        {
            foreach (string name in path.Split('/'))
            {
                Transform child = parent.Find(name);
                if (child == null)
                {
                    child = new GameObject(name).transform;
                    child.SetParent(parent, false);
                }
                parent = child;
            }
            return parent.gameObject;
        }

        private static void Model(GameObject holder, Mesh mesh)
        {
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = "blank" } };
        }

        // A blank placeholder mesh of axis-aligned quads, each given as x0, x1, y0, y1, z0, z1 (one pair equal), with
        // positions and normals in one vertex stream and 16-bit indices.
        private static Mesh Quads(params float[] boxes)
        {
            var vertices = new List<float>();
            var indices = new List<ushort>();
            for (int q = 0; q < boxes.Length; q += 6)
            {
                float x0 = boxes[q], x1 = boxes[q + 1], y0 = boxes[q + 2], y1 = boxes[q + 3], z0 = boxes[q + 4], z1 = boxes[q + 5];
                Vector3[] corners = x0 == x1
                    ? new[] { new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x0, y0, z1) }
                    : y0 == y1
                        ? new[] { new Vector3(x0, y0, z0), new Vector3(x0, y0, z1), new Vector3(x1, y0, z1), new Vector3(x1, y0, z0) }
                        : new[] { new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x0, y1, z0) };
                Vector3 normal = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]).normalized;
                int first = vertices.Count / 6;
                foreach (Vector3 c in corners) vertices.AddRange(new[] { c.x, c.y, c.z, normal.x, normal.y, normal.z });
                foreach (int i in new[] { 0, 1, 2, 0, 2, 3 }) indices.Add((ushort)(first + i));
            }
            var mesh = new Mesh { name = "placeholder" };
            mesh.SetVertexBufferParams(vertices.Count / 6, new VertexAttributeDescriptor(VertexAttribute.Position), new VertexAttributeDescriptor(VertexAttribute.Normal));
            mesh.SetVertexBufferData(vertices.ToArray(), 0, 0, vertices.Count);
            mesh.SetIndexBufferParams(indices.Count, IndexFormat.UInt16);
            mesh.SetIndexBufferData(indices, 0, 0, indices.Count);
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, indices.Count));
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
