using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace TidehunterMod
{
    /// <summary>
    /// The embedded model format, little-endian, as BinaryReader reads it (strings are its length-prefixed UTF-8):
    /// <code>
    /// "THMD" int32 version(1)
    /// int32 boneCount, per bone: string name, int32 parent (-1 for none), float3 basePosition,
    ///     float4 baseRotation (x y z w), float3 baseScale, float4x4 inverseBind (16 floats, column by column)
    /// int32 partCount, per part: string name, int32 vertexCount, vertexCount × (float3 position, float3 normal,
    ///     float2 uv, 4 × (int32 bone, float weight)), int32 indexCount, indexCount × int32 index,
    ///     int32 colorPngLength, bytes, int32 normalPngLength, bytes
    /// int32 clipCount, per clip: string name, float length (s), int32 keyCount, keyCount × (int32 bone,
    ///     float time, float3 localPosition, float4 localRotation), sorted by bone, then time
    /// </code>
    /// </summary>
    internal sealed class TidehunterModelData
    {
        private const string Magic = "THMD";

        internal sealed class Bone
        {
            internal string Name;
            internal int Parent;
            internal Vector3 BasePosition, BaseScale;
            internal Quaternion BaseRotation;
            internal Matrix4x4 InverseBind;
        }

        internal sealed class Part
        {
            internal string Name;
            internal Vector3[] Positions, Normals;
            internal Vector2[] Uvs;
            internal BoneWeight[] Weights;
            internal int[] Indices;
            internal byte[] ColorPng, NormalPng;
        }

        internal struct Key
        {
            internal int Bone;
            internal float Time;
            internal Vector3 Position;
            internal Quaternion Rotation;
        }

        internal sealed class Clip
        {
            internal string Name;
            internal float Length;
            internal Key[] Keys;
        }

        internal Bone[] Bones;
        internal Part[] Parts;
        internal Clip[] Clips;
        internal int TotalVertexCount;

        /// <summary>Throws on bytes that are not such a model: a wrong magic, a bad count or data cut short.</summary>
        internal static TidehunterModelData Parse(byte[] bytes)
        {
            using (var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != Magic || reader.ReadInt32() != 1)
                    throw new InvalidDataException("Not a Tidehunter model.");
                var data = new TidehunterModelData();
                data.Bones = new Bone[Count(reader)];
                for (int i = 0; i < data.Bones.Length; i++)
                {
                    data.Bones[i] = new Bone
                    {
                        Name = reader.ReadString(),
                        Parent = reader.ReadInt32(),
                        BasePosition = ReadVector3(reader),
                        BaseRotation = ReadQuaternion(reader),
                        BaseScale = ReadVector3(reader),
                        InverseBind = new Matrix4x4(ReadVector4(reader), ReadVector4(reader), ReadVector4(reader), ReadVector4(reader))
                    };
                }

                data.Parts = new Part[Count(reader)];
                for (int i = 0; i < data.Parts.Length; i++)
                {
                    var part = new Part { Name = reader.ReadString() };
                    int vertices = Count(reader);
                    part.Positions = new Vector3[vertices];
                    part.Normals = new Vector3[vertices];
                    part.Uvs = new Vector2[vertices];
                    part.Weights = new BoneWeight[vertices];
                    for (int v = 0; v < vertices; v++)
                    {
                        part.Positions[v] = ReadVector3(reader);
                        part.Normals[v] = ReadVector3(reader);
                        part.Uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                        part.Weights[v] = new BoneWeight
                        {
                            boneIndex0 = reader.ReadInt32(), weight0 = reader.ReadSingle(),
                            boneIndex1 = reader.ReadInt32(), weight1 = reader.ReadSingle(),
                            boneIndex2 = reader.ReadInt32(), weight2 = reader.ReadSingle(),
                            boneIndex3 = reader.ReadInt32(), weight3 = reader.ReadSingle()
                        };
                    }
                    part.Indices = new int[Count(reader)];
                    for (int n = 0; n < part.Indices.Length; n++) part.Indices[n] = reader.ReadInt32();
                    part.ColorPng = ReadBytes(reader);
                    part.NormalPng = ReadBytes(reader);
                    data.Parts[i] = part;
                    data.TotalVertexCount += vertices;
                }

                data.Clips = new Clip[Count(reader)];
                for (int i = 0; i < data.Clips.Length; i++)
                {
                    var clip = new Clip { Name = reader.ReadString(), Length = reader.ReadSingle() };
                    clip.Keys = new Key[Count(reader)];
                    for (int k = 0; k < clip.Keys.Length; k++)
                        clip.Keys[k] = new Key { Bone = reader.ReadInt32(), Time = reader.ReadSingle(), Position = ReadVector3(reader), Rotation = ReadQuaternion(reader) };
                    data.Clips[i] = clip;
                }
                return data;
            }
        }

        /// <summary>A count past the bytes that are left can only come from a damaged file.</summary>
        private static int Count(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
                throw new InvalidDataException("Bad count " + count + " in the Tidehunter model.");
            return count;
        }

        private static byte[] ReadBytes(BinaryReader reader)
        {
            int length = Count(reader);
            return reader.ReadBytes(length);
        }

        private static Vector3 ReadVector3(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        private static Vector4 ReadVector4(BinaryReader reader) => new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        private static Quaternion ReadQuaternion(BinaryReader reader) => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
