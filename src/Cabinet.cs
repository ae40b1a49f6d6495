namespace WardrobePortal
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Rendering;

    /// <summary>
    /// Builds the wardrobe's cabinet from the black-metal chest's model: a body made from the chest's mesh with its right door
    /// and shelves cut out, and a door on a hinge on one side, or on both sides when the body could be cut.
    /// </summary>
    internal static class Cabinet
    {
        /// <summary>
        /// A fitting's hinge is any child of the piece whose own name starts with this.
        /// </summary>
        public const string DoorPrefix = "door_hinge";
        /// <summary>
        /// The hinge sits at x = ±0.635, z = 0.45 in the parent's space, and the door is offset
        /// back by the same amounts, so a closed door lands exactly where it was in the chest.
        /// </summary>
        private const float HingeX = 0.635f;
        private const float HingeZ = 0.45f;
        // the chest's cut body, made once
        private static Mesh _cut;
        /// <summary>
        /// Set before the first cut is tried, so a failed cut is never retried and later builds
        /// keep the uncut body and its single door.
        /// </summary>
        private static bool _tried;

        /// <summary>
        /// A box from its min and max corners.
        /// </summary>
        private static Bounds Box(float x0, float x1, float y0, float y1, float z0, float z1)
        {
            Bounds b = default(Bounds);
            b.SetMinMax(new Vector3(x0, y0, z0), new Vector3(x1, y1, z1));
            return b;
        }

        /// <summary>
        /// The boxes are in the chest mesh's own coordinates; a triangle is cut only when all three
        /// of its corners are inside one of them.
        /// </summary>
        private static readonly Bounds RightDoor = Box(-0.645f, 0.01f, 0.1f, 2.58f, 0.34f, 0.6f);
        private static readonly Bounds Shelves = Box(-0.72f, 0.72f, 0.3f, 2.4f, -0.5f, 0.4f);
        /// <summary>
        /// Inside the shelves' box, side-facing triangles whose corners all lie at |x| above 0.64,
        /// and back-facing ones whose corners all lie at z below -0.34, are kept so the cabinet
        /// keeps its walls.
        /// </summary>
        private const float InnerSide = 0.64f;
        private const float InnerBack = -0.34f;

        /// <summary>
        /// The cabinet: a GameObject under parent with the chest's cut body mesh and its materials, and a door on a hinge on
        /// one side, or on both sides when the body could be cut (with the chest door's mesh and materials).
        /// </summary>
        public static MeshRenderer Build(Transform parent, GameObject wardrobe)
        {
            Transform newPart = wardrobe.transform.Find("New");
            MeshFilter body = newPart?.Find("blackmetalchest")?.GetComponent<MeshFilter>();
            MeshFilter door = newPart?.Find("Closed/blackmetalchesttop_closed")?.GetComponent<MeshFilter>();
            if (body == null || door == null)
            {
                throw new Exception("the wardrobe's model has changed (no blackmetalchest or its door)");
            }

            // when the body can't be cut, it keeps its own door and gets no second one
            Mesh bodyMesh = CutBody(body.sharedMesh);
            // This is a reference comparison: CutBody returns the source mesh itself whenever it
            // didn't cut.
            bool splits = bodyMesh != body.sharedMesh;
            GameObject cabinet = new GameObject("cabinet");
            cabinet.transform.SetParent(parent, false);
            cabinet.AddComponent<MeshFilter>().sharedMesh = bodyMesh;
            MeshRenderer renderer = cabinet.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = body.GetComponent<MeshRenderer>().sharedMaterials;

            Material[] mats = door.GetComponent<MeshRenderer>().sharedMaterials;
            // The side-1 hinge is always added, because an uncut body still shows its own right
            // door.
            AddDoor(parent, door.sharedMesh, mats, 1f);
            if (splits)
            {
                AddDoor(parent, door.sharedMesh, mats, -1f);
            }
            return renderer;
        }

        private static void AddDoor(Transform parent, Mesh mesh, Material[] mats, float side)
        {
            // The name starts with DoorPrefix, so both hinges are found as fitting hinges.
            Transform hinge = new GameObject(DoorPrefix + "_" + (side > 0 ? "left" : "right")).transform;
            hinge.SetParent(parent, false);
            hinge.localPosition = new Vector3(side * HingeX, 0f, HingeZ);
            GameObject door = new GameObject("door");
            door.transform.SetParent(hinge, false);
            // the same mesh hangs from both hinges, mirrored in x on the right one
            door.transform.localScale = new Vector3(side, 1f, 1f);
            // The door's origin goes back to the parent's origin: (0.635, 0, 0.45) + (-0.635, 0,
            // -0.45) = (0, 0, 0), mirrored in x for side -1.
            door.transform.localPosition = new Vector3(-side * HingeX, 0f, -HingeZ);
            door.AddComponent<MeshFilter>().sharedMesh = mesh;
            door.AddComponent<MeshRenderer>().sharedMaterials = mats;

            hinge.gameObject.layer = LayerMask.NameToLayer("piece");
            BoxCollider col = hinge.gameObject.AddComponent<BoxCollider>();
            // The collider hangs from the hinge and turns with it. For side 1 its x runs from
            // -0.625 to -0.005, that is, from the hinge to the middle.
            col.center = new Vector3(-side * 0.315f, 1.34f, 0f);
            col.size = new Vector3(0.62f, 2.4f, 0.08f);
        }

        /// <summary>
        /// The chest's mesh without the right door and the shelves, made once; the mesh itself when it can't be read.
        /// </summary>
        private static Mesh CutBody(Mesh src)
        {
            if (_cut != null)
            {
                return _cut;
            }
            // With no graphics device there are no buffers to read. _tried stays unset, so a later
            // call with a device can still cut.
            if (_tried || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return src;
            }
            _tried = true;
            try
            {
                _cut = Cut(src, Remove, out int kept, out int removed);
                Plugin.Log.LogInfo($"Wardrobe cabinet: kept {kept} triangles, cut {removed} (the right door and the shelves)");
                return _cut;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Couldn't read the wardrobe's mesh, so it keeps its one door: " + ex.Message);
                return src;
            }
        }

        /// <summary>
        /// Whether a triangle is cut from the body: one wholly inside the right door's box, or one wholly inside the shelves' box
        /// that is neither a side face beyond the inner side nor a back face behind the inner back.
        /// </summary>
        private static bool Remove(Vector3 a, Vector3 b, Vector3 c)
        {
            if (RightDoor.Contains(a) && RightDoor.Contains(b) && RightDoor.Contains(c))
            {
                return true;
            }
            if (Shelves.Contains(a) && Shelves.Contains(b) && Shelves.Contains(c))
            {
                // The normal follows the triangle's winding. Only its axis matters here, so the
                // sign is ignored.
                Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                // The smallest |x| of the three corners is above InnerSide only when the whole
                // triangle lies beyond it.
                float side = Mathf.Min(Mathf.Abs(a.x), Mathf.Min(Mathf.Abs(b.x), Mathf.Abs(c.x)));
                float back = Mathf.Max(a.z, Mathf.Max(b.z, c.z));
                bool sideWall = Mathf.Abs(normal.x) > 0.9f && side > InnerSide;
                bool backWall = Mathf.Abs(normal.z) > 0.9f && back < InnerBack;
                return !sideWall && !backWall;
            }
            return false;
        }

        /// <summary>
        /// Copies the mesh's vertex buffers as they are into a new mesh and keeps only the triangles that remove rejects,
        /// counting the kept and removed ones.
        /// </summary>
        private static Mesh Cut(Mesh src, Func<Vector3, Vector3, Vector3, bool> remove, out int kept, out int removed)
        {
            // The result rebuilds only submesh 0 and reuses the body's materials as they are, so
            // only one submesh is supported.
            if (src.subMeshCount != 1)
            {
                throw new Exception($"{src.subMeshCount} submeshes");
            }
            SubMeshDescriptor sub = src.GetSubMesh(0);
            if (sub.topology != MeshTopology.Triangles)
            {
                throw new Exception("not triangles");
            }
            // Indices and vertices are read back from the graphics buffers rather than from the
            // mesh's arrays.
            GraphicsBuffer indexBuffer = src.GetIndexBuffer();
            if (indexBuffer == null)
            {
                throw new Exception("its triangle list isn't on the graphics card");
            }
            byte[] indices = Read(indexBuffer);
            var layout = src.GetVertexAttributes();
            int count = src.vertexCount;
            int positionStream = src.GetVertexAttributeStream(VertexAttribute.Position);
            int positionOffset = src.GetVertexAttributeOffset(VertexAttribute.Position);
            if (src.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32)
            {
                throw new Exception("positions not 32-bit floats");
            }

            Mesh result = new Mesh
            {
                name = src.name + "_wardrobeportal",
                indexFormat = src.indexFormat,
            };
            // Same vertex count and layout, so each stream's bytes copy over unchanged and the old
            // indices stay valid.
            result.SetVertexBufferParams(count, layout);
            Vector3[] positions = new Vector3[count];
            int streams = src.vertexBufferCount;
            for (int i = 0; i < streams; i++)
            {
                byte[] raw = Read(src.GetVertexBuffer(i));
                int stride = src.GetVertexBufferStride(i);
                // Guards the position reads below, which index up to stride * count bytes.
                if (raw.Length < stride * count)
                {
                    throw new Exception($"vertex stream {i}: {raw.Length} bytes, wanted {stride * count}");
                }
                // The new mesh has no index buffer yet, so index validation is skipped here.
                result.SetVertexBufferData(raw, 0, 0, stride * count, i, MeshUpdateFlags.DontValidateIndices);
                if (i == positionStream)
                {
                    for (int v = 0; v < count; v++)
                    {
                        // For example, with a stride of 32 and a position offset of 0, vertex 2's
                        // x, y and z are the floats at bytes 64, 68 and 72.
                        int at = v * stride + positionOffset;
                        positions[v] = new Vector3(
                            BitConverter.ToSingle(raw, at),
                            BitConverter.ToSingle(raw, at + 4),
                            BitConverter.ToSingle(raw, at + 8));
                    }
                }
            }

            bool wide = src.indexFormat == IndexFormat.UInt32;
            // A slot counts indices, not bytes: slot 5 starts at byte 20 for 32-bit indices and at
            // byte 10 for 16-bit ones.
            int Index(int slot) => wide ? (int)BitConverter.ToUInt32(indices, slot * 4) : BitConverter.ToUInt16(indices, slot * 2);

            var body = new List<int>(sub.indexCount);
            removed = 0;
            // A trailing group of fewer than three indices is dropped rather than read past the
            // submesh.
            for (int slot = sub.indexStart; slot + 2 < sub.indexStart + sub.indexCount; slot += 3)
            {
                // baseVertex is folded into the stored indices, because the new submesh starts at
                // vertex 0 with no base.
                int a = Index(slot) + sub.baseVertex;
                int b = Index(slot + 1) + sub.baseVertex;
                int c = Index(slot + 2) + sub.baseVertex;
                if (remove(positions[a], positions[b], positions[c]))
                {
                    removed++;
                    continue;
                }
                body.Add(a);
                body.Add(b);
                body.Add(c);
            }
            kept = body.Count / 3;
            result.SetIndexBufferParams(body.Count, result.indexFormat);
            if (wide)
            {
                result.SetIndexBufferData(body.ConvertAll(i => (uint)i), 0, 0, body.Count);
            }
            else
            {
                result.SetIndexBufferData(body.ConvertAll(i => (ushort)i), 0, 0, body.Count);
            }
            result.SetSubMesh(0, new SubMeshDescriptor(0, body.Count, MeshTopology.Triangles));
            result.RecalculateBounds();
            // Passing false keeps the mesh readable on the CPU after upload.
            result.UploadMeshData(false);
            return result;
        }

        private static byte[] Read(GraphicsBuffer buffer)
        {
            // read as ints, padded to a whole number of them, then copied out as bytes
            using (buffer)
            {
                int bytes = buffer.count * buffer.stride;
                // Rounds up to whole ints. Three 16-bit indices are 6 bytes, which reads 2 ints (8
                // bytes) and copies back only the 6.
                int[] data = new int[(bytes + 3) / 4];
                buffer.GetData(data);
                byte[] raw = new byte[bytes];
                Buffer.BlockCopy(data, 0, raw, 0, bytes);
                return raw;
            }
        }
    }
}
