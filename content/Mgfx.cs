/*
 * Assembles an MGFX effect by hand: callers declare parameters, shaders and techniques, then Save
 * writes the binary inside an Xnb for EffectReader. Float gives each float parameter consecutive
 * rows in its stage's uniform array, kept in buffers and rows; Save writes these as two constant
 * buffers and puts before every shader a header whose #defines name those rows. Parameters,
 * shaders and techniques are written in declaration order and referred to by that index, so the
 * order of calls fixes the indices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolleviaContent
{
    /// <summary>
    /// Builds an MGFX v10 OpenGL effect from hand-written GLSL 1.10. Every float parameter gets
    /// vec4 rows in its stage's uniform array (vs_uniforms_vec4 or ps_uniforms_vec4); the GLSL
    /// names it by a #define holding its first row, so U[Alpha].x or mul(v, World).
    /// </summary>
    class Mgfx
    {
        class Parameter
        {
            public string Name;
            /// <summary>
            /// Class and Type follow MonoGame's EffectParameterClass and EffectParameterType
            /// numbering: Class 0 scalar, 1 vector, 2 matrix, 3 object; Type 3 float, 7 Texture2D.
            /// </summary>
            public byte Class, Type, Rows, Columns;
            public int Count;
            public float[] Default;
        }

        class Shader
        {
            public bool Vertex;
            public string Code;
            public string[] Attributes;
            public string[] Samplers;
        }

        List<Parameter> parameters = new List<Parameter>();
        // Rows of each parameter in the vertex (0) and pixel (1) uniform arrays.
        List<KeyValuePair<int, int>>[] buffers = { new List<KeyValuePair<int, int>>(), new List<KeyValuePair<int, int>>() };
        int[] rows = new int[2];
        List<Shader> shaders = new List<Shader>();
        List<Tuple<string, int, int>> techniques = new List<Tuple<string, int, int>>();

        /// <summary>
        /// Only defines fixup() and is put before every vertex shader; the shader's own code has to
        /// call it after setting gl_Position. It scales and offsets y by posFixup and maps depth
        /// from 0..w to the -w..w of OpenGL clip space.
        /// </summary>
        const string Fixup = @"
uniform vec4 posFixup;
void fixup()
{
	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
	gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
";

        /// <summary>Declares a float parameter: 1 to 4 columns, 4 rows for a matrix, count for an array.</summary>
        public void Float(string name, int stage, int columns, int matrixRows = 1, int count = 0, params float[] defaults)
        {
            int index = parameters.Count;
            parameters.Add(new Parameter
            {
                Name = name, Class = (byte)(matrixRows == 4 ? 2 : columns == 1 ? 0 : 1), Type = 3,
                Rows = (byte)matrixRows, Columns = (byte)columns, Count = count, Default = defaults
            });
            // A 4-row World matrix and then a one-column Alpha in stage 0 land at rows 0 and 4,
            // leaving rows[0] at 5; an array of count n takes n times as many rows.
            buffers[stage].Add(new KeyValuePair<int, int>(index, rows[stage]));
            rows[stage] += matrixRows * Math.Max(count, 1);
        }

        public void Texture(string name)
        {
            // Textures take no uniform rows; a pixel shader reaches one through a sampler that
            // names it.
            parameters.Add(new Parameter { Name = name, Class = 3, Type = 7 });
        }

        int Index(string name)
        {
            return parameters.FindIndex(p => p.Name == name);
        }

        /// <summary>Adds a vertex shader; attributes are "glslName usage index" triples.</summary>
        public int VertexShader(string code, params string[] attributes)
        {
            shaders.Add(new Shader { Vertex = true, Code = code, Attributes = attributes, Samplers = new string[0] });
            return shaders.Count - 1;
        }

        /// <summary>Adds a pixel shader; sampler i (ps_s&lt;i&gt;, texture slot i) reads parameter samplers[i].</summary>
        public int PixelShader(string code, params string[] samplers)
        {
            shaders.Add(new Shader { Vertex = false, Code = code, Attributes = new string[0], Samplers = samplers });
            return shaders.Count - 1;
        }

        public void Technique(string name, int vertexShader, int pixelShader)
        {
            techniques.Add(Tuple.Create(name, vertexShader, pixelShader));
        }

        string Header(int stage)
        {
            string array = stage == 0 ? "vs_uniforms_vec4" : "ps_uniforms_vec4";
            var s = new StringBuilder();
            // The array keeps at least one element when a stage has no parameters, since GLSL does
            // not allow a zero-size array.
            s.AppendLine("uniform vec4 " + array + "[" + Math.Max(rows[stage], 1) + "];");
            s.AppendLine("#define U " + array);
            foreach (var entry in buffers[stage])
                s.AppendLine("#define " + parameters[entry.Key].Name + " " + entry.Value);
            // Component i of mul's result is the dot product of v with row r + i, so a matrix
            // parameter's four rows are read where they lie.
            s.AppendLine("vec4 mul(vec4 v, int r) { return vec4(dot(v, U[r]), dot(v, U[r + 1]), dot(v, U[r + 2]), dot(v, U[r + 3])); }");
            s.AppendLine("varying vec4 vFrontColor;");
            for (int i = 0; i < 4; i++)
                s.AppendLine("varying vec4 vTexCoord" + i + ";");
            return s.ToString();
        }

        public void Save(string contentDir, string assetName)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("MGFX"));
            w.Write((byte)10);
            w.Write((byte)0);
            // The device caches effects by this key, so it must differ between effects.
            int key = 17;
            foreach (char c in assetName)
                key = key * 31 + c;
            w.Write(key);

            // Two constant buffers, vertex then pixel, each with its size in bytes (16 per vec4
            // row) and each parameter's index and byte offset; shaders later name their buffer by
            // stage number, which matches because the buffers are written in stage order.
            w.Write(2);
            for (int stage = 0; stage < 2; stage++)
            {
                w.Write(stage == 0 ? "vs_uniforms_vec4" : "ps_uniforms_vec4");
                w.Write((short)(rows[stage] * 16));
                w.Write(buffers[stage].Count);
                foreach (var entry in buffers[stage])
                {
                    w.Write(entry.Key);
                    w.Write((ushort)(entry.Value * 16));
                }
            }

            w.Write(shaders.Count);
            foreach (Shader shader in shaders)
            {
                int stage = shader.Vertex ? 0 : 1;
                string code = Header(stage);
                for (int i = 0; i < shader.Samplers.Length; i++)
                    code += "uniform sampler2D ps_s" + i + ";\n";
                foreach (string attribute in shader.Attributes)
                    code += "attribute vec4 " + attribute.Split(' ')[0] + ";\n";
                code += (shader.Vertex ? Fixup : "") + shader.Code;
                w.Write(shader.Vertex);
                byte[] glsl = Encoding.ASCII.GetBytes(code);
                w.Write(glsl.Length);
                w.Write(glsl);
                // Each sampler entry holds type 0, texture slot i, sampler slot i, no sampler
                // state, the uniform name ps_s<i> and the index of the texture parameter it reads.
                w.Write((byte)shader.Samplers.Length);
                for (int i = 0; i < shader.Samplers.Length; i++)
                {
                    w.Write((byte)0);
                    w.Write((byte)i);
                    w.Write((byte)i);
                    w.Write(false);
                    w.Write("ps_s" + i);
                    w.Write((byte)Index(shader.Samplers[i]));
                }
                w.Write((byte)1);
                w.Write((byte)stage);
                w.Write((byte)shader.Attributes.Length);
                foreach (string attribute in shader.Attributes)
                {
                    // An attribute string splits into GLSL name, vertex element usage and usage
                    // index; its location is written as 0.
                    string[] parts = attribute.Split(' ');
                    w.Write(parts[0]);
                    w.Write(byte.Parse(parts[1]));
                    w.Write(byte.Parse(parts[2]));
                    w.Write((short)0);
                }
            }

            w.Write(parameters.Count);
            foreach (Parameter p in parameters)
            {
                WriteParameter(w, p, p.Name, p.Count);
            }

            w.Write(techniques.Count);
            foreach (var technique in techniques)
            {
                w.Write(technique.Item1);
                // Each technique has no annotations and one pass "P0" with no annotations, the
                // chosen vertex and pixel shader indices, and no blend, depth-stencil or
                // rasterizer state.
                w.Write(0);
                w.Write(1);
                w.Write("P0");
                w.Write(0);
                w.Write(technique.Item2);
                w.Write(technique.Item3);
                w.Write(false);
                w.Write(false);
                w.Write(false);
            }
            w.Write(Encoding.ASCII.GetBytes("MGFX"));

            var xnb = new Xnb(Xnb.Reader + "EffectReader");
            xnb.W.Write((int)stream.Length);
            xnb.W.Write(stream.ToArray());
            xnb.Save(contentDir, assetName);
        }

        /// <summary>
        /// Writes class, type, name, an empty semantic, no annotations, rows, columns and element
        /// count; an array then repeats itself as that many nameless elements, each with count 0
        /// and so each with the default values.
        /// </summary>
        static void WriteParameter(BinaryWriter w, Parameter p, string name, int count)
        {
            w.Write(p.Class);
            w.Write(p.Type);
            w.Write(name);
            w.Write("");
            w.Write(0);
            w.Write(p.Rows);
            w.Write(p.Columns);
            w.Write(count);
            for (int i = 0; i < count; i++)
                WriteParameter(w, p, "", 0);
            w.Write(0);
            // Default data goes out only for float parameters that are not arrays: Rows * Columns
            // values, padded with 0 when defaults run short, so a 4×4 matrix without defaults
            // writes sixteen zeros.
            if (count == 0 && p.Type == 3)
                for (int i = 0; i < p.Rows * p.Columns; i++)
                    w.Write(p.Default.Length > i ? p.Default[i] : 0f);
        }
    }
}
