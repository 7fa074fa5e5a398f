using System.Collections.Generic;
using UnityEngine;

namespace HomesteadPack
{
    // One renderer's material part inside a model (body / trunk / details...).
    internal sealed class MeshPart
    {
        /// <summary>
        /// Kind and Lod are bytes, so their values run from 0 to 255.
        /// </summary>
        public byte Kind;        // material kind
        public byte Lod;         // level of detail
        public int VertexCount;
        public int TriangleCount;
        public Vector3[] V;
        public Vector3[] N;
        public Vector2[] UV;
        public int[] T;
    }

    internal sealed class ModelData
    {
        public string Id;        // tree model id
        public int Variant;
        public float TrunkRadius;
        public float TrunkHeight;
        public float Height;
        public float CrownRadius;
        public float CrownCenterY;
        public float HoverRadius;
        public float PetalY;
        /// <summary>
        /// This field is readonly: parts are added to this one list, and the field itself is never
        /// replaced.
        /// </summary>
        public readonly List<MeshPart> Parts = new List<MeshPart>();
    }
}
