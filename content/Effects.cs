/*
 * Builds the game's effect assets from short GLSL sources through Mgfx. Each builder declares its
 * parameters and textures, compiles vertex and pixel shader variants by putting #define lines in
 * front of one shared source, pairs them into named techniques and saves the result under
 * Shaders/. Inside the shaders a parameter is read as U[Name], with arrays stepped by entry, and
 * textures as ps_s0, ps_s1 in the order their names are passed to PixelShader. The model, particle
 * and billboard shaders read their vertex inputs through the attribute tables below.
 */
namespace SolleviaContent
{
    /// <summary>
    /// The game's effects, written as short GLSL. Every parameter the code sets by name or by
    /// ModelShaderParams, ShockBallParams or GaussianBlurParams is used by some shader, so none is
    /// missing from the effect.
    /// </summary>
    static class Effects
    {
        /// <summary>
        /// Stage selectors for Float. Technique takes -1 in place of a vertex shader index for the
        /// SpriteBatch postprocessors.
        /// </summary>
        const int VS = 0, PS = 1;

        // Vertex attributes: GLSL name, VertexElementUsage, usage index.
        static readonly string[] ModelAttributes = { "vs_v0 0 0", "vs_v1 3 0", "vs_v2 2 0", "vs_v3 6 0", "vs_v4 7 0", "vs_v5 1 0" };
        /// <summary>
        /// In VertexElementUsage terms, v0 is Position, v1 Normal, v2 Color, v3 TextureCoordinate 0
        /// (the quad corner) and v4 TextureCoordinate 1 (rotation in x, scale or chain width
        /// otherwise). In ModelAttributes, v3 and v4 are BlendIndices and BlendWeight, which skin()
        /// reads.
        /// </summary>
        static readonly string[] ParticleAttributes = { "vs_v0 0 0", "vs_v1 3 0", "vs_v2 1 0", "vs_v3 2 0", "vs_v4 2 1" };

        /// <summary>
        /// Model vertex shader. Skins by Bones when the blend weight is set, then passes the
        /// texture coordinate, world position, world normal, light-space position and colour on.
        /// SHADOW draws from the light instead; NORMALDEPTH passes view-space position and normal.
        /// </summary>
        const string ModelVertex = @"
vec4 skin(vec4 v)
{
	if (vs_v4.x > 0.5)
		return mul(v, Bones + int(vs_v3.x + 0.5) * 4);
	return v;
}

void main()
{
	vec4 p = skin(vec4(vs_v0.xyz, 1.0));
	vec4 n = skin(vec4(vs_v1.xyz, 0.0));
#ifdef FLAG
	// The cloth hangs from the pole at x = 0 and waves more towards its free end.
	p.z += sin(U[Time].x * 6.0 - p.x * 1.5) * 0.12 * p.x;
#endif
	vec4 world = mul(p, World);
	vTexCoord0 = vs_v2;
	vTexCoord1 = world;
	vTexCoord2 = mul(n, World);
	vTexCoord3 = mul(world, LightViewProj);
	vFrontColor = vs_v5;
#ifdef SHADOW
	gl_Position = vTexCoord3;
	vTexCoord1 = vec4(gl_Position.z / gl_Position.w);
#else
	vec4 view = mul(world, View);
	gl_Position = mul(view, Projection);
#endif
#ifdef NORMALDEPTH
	vTexCoord1 = view;
	vTexCoord2 = mul(vTexCoord2, View);
#endif
#ifdef DECAL
	gl_Position.z -= 0.001 * gl_Position.w;
#endif
	fixup();
}
";

        /// <summary>
        /// Model pixel shader: texture times the sun (shadowed through ShadowMap), the ambient
        /// light and up to four point lights. TOON steps the sun's light, COLORED tints by
        /// TargetColor plus Highlight, PLAYER tints by TargetColor, DECAL fades by vertex colour.
        /// </summary>
        const string ModelPixel = @"
float shadow()
{
	vec3 c = vTexCoord3.xyz / vTexCoord3.w;
	vec2 uv = vec2(c.x * 0.5 + 0.5, 0.5 - c.y * 0.5);
	if (uv.x < 0.0 || uv.y < 0.0 || uv.x > 1.0 || uv.y > 1.0)
		return 1.0;
	return c.z - 0.003 > texture2D(ps_s1, uv).x ? 0.3 : 1.0;
}

void main()
{
	vec4 color = texture2D(ps_s0, vTexCoord0.xy);
	vec3 n = normalize(vTexCoord2.xyz);
	float sun = max(dot(n, -normalize(U[LightDirection].xyz)), 0.0);
#ifdef TOON
	sun = sun > 0.5 ? 1.0 : sun > 0.1 ? 0.6 : 0.3;
#endif
#ifndef NOSHADOW
	sun *= shadow();
#endif
	vec3 light = U[AmbientColor].xyz + U[LightColor].xyz * sun;
	for (int i = 0; i < 4; i++)
	{
		if (float(i) < U[NumPointLights].x)
		{
			vec3 d = U[PointLightPositions + i].xyz - vTexCoord1.xyz;
			float fade = max(1.0 - length(d) / max(U[PointLightRanges + i].x, 0.001), 0.0);
			light += U[PointLightColors + i].xyz * fade * max(dot(n, normalize(d)), 0.0);
		}
	}
#ifdef DECAL
	color *= vFrontColor;
#endif
#ifdef COLORED
	color.rgb = color.rgb * U[TargetColor].xyz + U[Highlight].x;
#endif
#ifdef PLAYER
	color.rgb *= U[TargetColor].xyz;
#endif
	gl_FragColor = vec4(color.rgb * light, color.a * U[Alpha].x);
}
";

        /// <summary>Light-space depth in red, as the shadow map holds it (cleared to 1).</summary>
        const string ShadowPixel = @"
void main()
{
	gl_FragColor = vec4(vTexCoord1.x, 0.0, 0.0, 1.0);
}
";

        /// <summary>View-space normal in rgb and distance / 1000 in alpha, for the toon edges.</summary>
        const string NormalDepthPixel = @"
void main()
{
	gl_FragColor = vec4(normalize(vTexCoord2.xyz) * 0.5 + 0.5, clamp(-vTexCoord1.z / 1000.0, 0.0, 1.0));
}
";

        /// <summary>
        /// Each builder makes its own Mgfx and saves its own assets, so the four calls share no
        /// state and can run in any order.
        /// </summary>
        public static void Build(string contentDir)
        {
            BuildModelShader(contentDir);
            BuildShockBall(contentDir);
            BuildPostprocessors(contentDir);
            BuildParticles(contentDir);
        }

        static void BuildModelShader(string contentDir)
        {
            var fx = new Mgfx();
            fx.Float("World", VS, 4, 4);
            fx.Float("View", VS, 4, 4);
            fx.Float("Projection", VS, 4, 4);
            fx.Float("LightViewProj", VS, 4, 4);
            // 32 bone matrices. skin() reads Bones + index * 4, one step of four rows per matrix,
            // so a vertex's blend index must stay below 32. The player's 22 bones fit.
            fx.Float("Bones", VS, 4, 4, 32);
            fx.Float("Time", VS, 1);
            // With the values listed here, a face pointing straight up gets sun = 1 / sqrt(1.32) ≈
            // 0.87. It is then lit 0.4 + 0.6 × 0.87 ≈ 0.92.
            fx.Float("LightDirection", PS, 3, 1, 0, 0.4f, -1, -0.4f);
            fx.Float("LightColor", PS, 3, 1, 0, 0.6f, 0.6f, 0.6f);
            fx.Float("AmbientColor", PS, 3, 1, 0, 0.4f, 0.4f, 0.4f);
            fx.Float("Alpha", PS, 1, 1, 0, 1);
            // Compared against the loop index as a float. Any count above 4 still lights only
            // four, since the arrays below hold four entries.
            fx.Float("NumPointLights", PS, 1);
            fx.Float("PointLightPositions", PS, 3, 1, 4);
            fx.Float("PointLightColors", PS, 3, 1, 4);
            // Light fades linearly to zero at the range. For example, range 10 at distance 4 gives
            // fade 0.6. The 0.001 floor keeps a zero range from dividing by zero.
            fx.Float("PointLightRanges", PS, 1, 1, 4);
            fx.Float("TargetColor", PS, 3, 1, 0, 1, 1, 1);
            fx.Float("Highlight", PS, 1);
            fx.Float("MaxHeight", PS, 1, 1, 0, 1);
            fx.Texture("Texture");
            // Second sampler, ps_s1. shadow() treats light-space positions outside the map's 0..1
            // square as unshadowed and darkens a shadowed fragment to 0.3 of the sun.
            fx.Texture("ShadowMap");

            // SHADOW and NORMALDEPTH are never defined together, because NORMALDEPTH reads view,
            // which only the non-SHADOW branch declares.
            int vs = fx.VertexShader(ModelVertex, ModelAttributes);
            int flag = fx.VertexShader("#define FLAG\n" + ModelVertex, ModelAttributes);
            int decal = fx.VertexShader("#define DECAL\n" + ModelVertex, ModelAttributes);
            int shadow = fx.VertexShader("#define SHADOW\n" + ModelVertex, ModelAttributes);
            // The flag gets its own shadow and normal-depth variants so that its shadow and
            // outlines follow the same waving displacement as its drawn shape.
            int shadowFlag = fx.VertexShader("#define SHADOW\n#define FLAG\n" + ModelVertex, ModelAttributes);
            int normalDepth = fx.VertexShader("#define NORMALDEPTH\n" + ModelVertex, ModelAttributes);
            int normalDepthFlag = fx.VertexShader("#define NORMALDEPTH\n#define FLAG\n" + ModelVertex, ModelAttributes);

            int lit = fx.PixelShader(ModelPixel, "Texture", "ShadowMap");
            // TOON steps sun before the shadow factor is applied. For example, 0.7 becomes 1.0,
            // 0.3 becomes 0.6 and 0.05 becomes 0.3.
            int toon = fx.PixelShader("#define TOON\n" + ModelPixel, "Texture", "ShadowMap");
            // With Highlight 0.2, every channel of the texture-times-TargetColor result rises by
            // 0.2 before lighting.
            int colored = fx.PixelShader("#define COLORED\n" + ModelPixel, "Texture", "ShadowMap");
            int decalPixel = fx.PixelShader("#define DECAL\n" + ModelPixel, "Texture", "ShadowMap");
            int player = fx.PixelShader("#define PLAYER\n#define TOON\n" + ModelPixel, "Texture", "ShadowMap");
            // NOSHADOW drops the shadow() call, so the menu player is lit without a shadow map
            // even though ShadowMap stays bound as ps_s1.
            int playerMenu = fx.PixelShader("#define PLAYER\n#define TOON\n#define NOSHADOW\n" + ModelPixel, "Texture", "ShadowMap");
            int shadowPixel = fx.PixelShader(ShadowPixel);
            int normalDepthPixel = fx.PixelShader(NormalDepthPixel);
            int black = fx.PixelShader("void main() { gl_FragColor = vec4(0.0, 0.0, 0.0, 1.0); }");
            // The minimap shades each surface by its height, lighter towards MaxHeight.
            int minimap = fx.PixelShader(@"
void main()
{
	float height = clamp(vTexCoord1.y / max(U[MaxHeight].x, 0.001), 0.0, 1.0);
	gl_FragColor = vec4(texture2D(ps_s0, vTexCoord0.xy).rgb * (0.4 + 0.6 * height), 1.0);
}
", "Texture");

            // Technique 0 is the default for models that never choose one.
            fx.Technique("DrawWithShadowMap", vs, lit);
            // Techniques pair one of the vertex variants above with one pixel variant. The game
            // selects them by these names.
            fx.Technique("DrawWithShadowMapColored", vs, colored);
            fx.Technique("DrawWithShadowMapToon", vs, toon);
            fx.Technique("DrawDecalWithShadowMap", decal, decalPixel);
            fx.Technique("DrawFlag", flag, lit);
            fx.Technique("DrawPlayerWithShadowMap", vs, player);
            fx.Technique("DrawPlayerMenu", vs, playerMenu);
            // The SHADOW vertex variant puts light-space z / w in vTexCoord1, and ShadowPixel
            // stores it in red. shadow() later compares c.z - 0.003 against that value. For
            // example, a fragment at 0.5 over a stored 0.4 gets 0.3.
            fx.Technique("CreateShadowMap", shadow, shadowPixel);
            fx.Technique("CreateShadowMapFlag", shadowFlag, shadowPixel);
            fx.Technique("NormalDepth", normalDepth, normalDepthPixel);
            fx.Technique("NormalDepthFlag", normalDepthFlag, normalDepthPixel);
            // For example, a surface at y = 10 with MaxHeight 20 gives height 0.5, so its texture
            // is scaled by 0.4 + 0.6 × 0.5 = 0.7.
            fx.Technique("Minimap", vs, minimap);
            fx.Technique("Black", vs, black);
            // Blocks.cs names this same asset path as the Effect of its tinted parts, so both must
            // change together.
            fx.Save(contentDir, "Shaders/ModelShader");
        }

        static void BuildShockBall(string contentDir)
        {
            var fx = new Mgfx();
            fx.Float("World", VS, 4, 4);
            fx.Float("View", VS, 4, 4);
            fx.Float("Projection", VS, 4, 4);
            // Drives both the pulse (radius ±8%, one cycle every 2π / 12 ≈ 0.52 s) and the texture
            // scroll.
            fx.Float("Time", VS, 1);
            fx.Texture("Texture");
            // The ball pulses, its texture scrolls with Time, and its rim glows.
            string vertex = @"
void main()
{
	vec4 p = vec4(vs_v0.xyz * (1.0 + 0.08 * sin(U[Time].x * 12.0)), 1.0);
	vec4 view = mul(mul(p, World), View);
	vTexCoord0 = vs_v2 + vec4(U[Time].x * 0.3, U[Time].x * 0.2, 0.0, 0.0);
	vTexCoord1 = view;
	vTexCoord2 = mul(mul(vec4(vs_v1.xyz, 0.0), World), View);
	gl_Position = mul(view, Projection);
	fixup();
}
";
            // This shader reads only position, normal and texture coordinate, so just those three
            // are bound.
            int vs = fx.VertexShader(vertex, "vs_v0 0 0", "vs_v1 3 0", "vs_v2 2 0");
            // The normalized view-space position is the view direction, so rim is 0 where the
            // surface faces the camera (alpha 0.4) and 1 at the silhouette (alpha 1.0).
            int ps = fx.PixelShader(@"
void main()
{
	float rim = 1.0 - abs(dot(normalize(vTexCoord2.xyz), normalize(vTexCoord1.xyz)));
	vec4 color = texture2D(ps_s0, vTexCoord0.xy) * vec4(0.6, 0.7, 1.0, 1.0);
	gl_FragColor = vec4(color.rgb + rim * vec3(0.5, 0.6, 1.0), 0.4 + 0.6 * rim);
}
", "Texture");
            // The ShockBall vertex shader already leaves the view-space position in vTexCoord1 and
            // the normal in vTexCoord2, as NORMALDEPTH does. NormalDepthPixel therefore works with
            // it, and the ball pulses in the outline pass too.
            int normalDepth = fx.PixelShader(NormalDepthPixel);
            fx.Technique("ShockBall", vs, ps);
            fx.Technique("NormalDepth", vs, normalDepth);
            fx.Save(contentDir, "Shaders/ShockBall");
        }

        /// <summary>
        /// Pixel shaders run inside SpriteBatch: they read SpriteBatch's varyings and its texture
        /// in sampler 0.
        /// </summary>
        static void BuildPostprocessors(string contentDir)
        {
            var blur = new Mgfx();
            // Fifteen entries, matching the shader loop. The offsets are added to texture
            // coordinates, and the weights alone decide the result's brightness.
            blur.Float("SampleOffsets", PS, 2, 1, 15);
            blur.Float("SampleWeights", PS, 1, 1, 15);
            blur.Texture("Texture");
            int ps = blur.PixelShader(@"
void main()
{
	vec4 color = vec4(0.0);
	for (int i = 0; i < 15; i++)
		color += texture2D(ps_s0, vTexCoord0.xy + U[SampleOffsets + i].xy) * U[SampleWeights + i].x;
	gl_FragColor = color;
}
", "Texture");
            blur.Technique("GaussianBlur", -1, ps);
            blur.Save(contentDir, "Shaders/GaussianBlur");

            var bloom = new Mgfx();
            bloom.Float("BloomIntensity", PS, 1, 1, 0, 1);
            bloom.Texture("Texture");
            // Scales the sampled texture by BloomIntensity. At 1 the texture passes through
            // unchanged.
            ps = bloom.PixelShader(@"
void main()
{
	gl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * U[BloomIntensity].x;
}
", "Texture");
            bloom.Technique("BloomCombine", -1, ps);
            bloom.Save(contentDir, "Shaders/BloomCombine");

            // Dark outlines where the normal/depth target changes sharply between neighbours.
            var toon = new Mgfx();
            // The neighbour step is one over these values, so they must match the sampled target's
            // size for the four taps to land on adjacent texels.
            toon.Float("ScreenResolution", PS, 2, 1, 0, 1280, 720);
            toon.Texture("Texture");
            // Depth edges are relative to the centre's depth. For example, c.a = 0.1 (100 units)
            // with neighbour differences summing to 0.03 gives (0.3 - 0.15) × 5 = 0.75. Alpha is
            // capped at 0.8.
            ps = toon.PixelShader(@"
void main()
{
	vec2 pixel = 1.0 / U[ScreenResolution].xy;
	vec4 c = texture2D(ps_s0, vTexCoord0.xy);
	float normals = 0.0;
	float depths = 0.0;
	for (int i = 0; i < 4; i++)
	{
		vec2 offset = i == 0 ? vec2(pixel.x, 0.0) : i == 1 ? vec2(-pixel.x, 0.0) : i == 2 ? vec2(0.0, pixel.y) : vec2(0.0, -pixel.y);
		vec4 s = texture2D(ps_s0, vTexCoord0.xy + offset);
		normals += length(s.rgb - c.rgb);
		depths += abs(s.a - c.a);
	}
	float edge = clamp((normals - 0.6) * 2.0, 0.0, 1.0) + clamp((depths / max(c.a, 0.001) - 0.15) * 5.0, 0.0, 1.0);
	gl_FragColor = vec4(0.0, 0.0, 0.0, clamp(edge, 0.0, 1.0) * 0.8);
}
", "Texture");
            toon.Technique("ToonEdges", -1, ps);
            toon.Save(contentDir, "Shaders/ToonEffect");
        }

        /// <summary>
        /// Writes two assets: camera-facing or direction-aligned particle quads, and billboard
        /// chains with a shadow pass.
        /// </summary>
        static void BuildParticles(string contentDir)
        {
            // Every particle is four vertices at its centre; the corner (TexCoord0) against
            // ParticleOrigin, times ParticleSize and the scale in TexCoord1.y, pushes each one out.
            // Point quads face the camera, parallel ones stretch along the direction (Normal),
            // perpendicular ones lie across it.
            string vertex = @"
void main()
{
	vec4 centre = mul(vec4(vs_v0.xyz, 1.0), World);
	vec2 corner = (vs_v3.xy - U[ParticleOrigin].xy) * U[ParticleSize].xy * vs_v4.y;
	float s = sin(vs_v4.x);
	float c = cos(vs_v4.x);
	vec2 turned = vec2(corner.x * c - corner.y * s, corner.x * s + corner.y * c);
#ifdef POINT
	vec4 view = mul(centre, View);
	view.xy += vec2(turned.x, -turned.y);
	gl_Position = mul(view, Projection);
#else
	vec3 d = mul(vec4(vs_v1.xyz, 0.0), World).xyz;
	float speed = length(d);
	d = speed > 0.0001 ? d / speed : vec3(0.0, 1.0, 0.0);
#ifdef PARALLEL
	vec3 side = cross(d, U[CameraPosition].xyz - centre.xyz);
	side = length(side) > 0.0001 ? normalize(side) : vec3(1.0, 0.0, 0.0);
	vec3 p = centre.xyz + side * corner.x - d * corner.y * (1.0 + speed * U[DirectionStretch].x);
#else
	vec3 u = normalize(cross(d, abs(d.y) < 0.99 ? vec3(0.0, 1.0, 0.0) : vec3(1.0, 0.0, 0.0)));
	vec3 p = centre.xyz + u * turned.x + cross(d, u) * turned.y;
#endif
	gl_Position = mul(mul(vec4(p, 1.0), View), Projection);
#endif
	vTexCoord0 = vs_v3;
	vFrontColor = vs_v2;
	fixup();
}
";
            // Shared by the particle and billboard Draw techniques. Vertex colour multiplies the
            // texture, so alpha in Color fades a particle.
            const string pixel = "void main() { gl_FragColor = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor; }";

            var fx = new Mgfx();
            fx.Float("World", VS, 4, 4);
            fx.Float("View", VS, 4, 4);
            fx.Float("Projection", VS, 4, 4);
            fx.Float("CameraPosition", VS, 3);
            fx.Float("DirectionStretch", VS, 1);
            fx.Float("ParticleSize", VS, 2, 1, 0, 1, 1);
            // A corner is measured from this origin. For example, corner (1, 0) minus (0.5, 0.5)
            // is (0.5, -0.5), and ParticleSize (2, 2) at scale 1 turns it into (1, -1). POINT
            // flips y when adding it in view space.
            fx.Float("ParticleOrigin", VS, 2, 1, 0, 0.5f, 0.5f);
            fx.Texture("Texture");
            int ps = fx.PixelShader(pixel, "Texture");
            // PARALLEL ignores the rotation in TexCoord1.x and lengthens the quad by 1 + speed ×
            // DirectionStretch, so a Normal of length 2 with stretch 0.5 doubles it. A zero-length
            // Normal falls back to straight up.
            fx.Technique("ParallelParticles", fx.VertexShader("#define PARALLEL\n" + vertex, ParticleAttributes), ps);
            fx.Technique("PerpendicularParticles", fx.VertexShader(vertex, ParticleAttributes), ps);
            // POINT never reads Normal, only the rotated corner in view space.
            fx.Technique("PointParticles", fx.VertexShader("#define POINT\n" + vertex, ParticleAttributes), ps);
            fx.Save(contentDir, "Shaders/ParticleEffect");

            // Billboard chains: each point's two vertices sit at the point; they spread across the
            // chain direction (Normal) by the width in TexCoord1.x, facing the camera, or the light
            // for the shadow map.
            string chain = @"
void main()
{
	vec4 centre = mul(vec4(vs_v0.xyz, 1.0), World);
	vec3 d = mul(vec4(vs_v1.xyz, 0.0), World).xyz;
#ifdef SHADOW
	vec3 side = cross(d, vec3(0.0, 1.0, 0.0));
#else
	vec3 side = cross(d, U[CameraPosition].xyz - centre.xyz);
#endif
	side = length(side) > 0.0001 ? normalize(side) : vec3(1.0, 0.0, 0.0);
	vec4 p = vec4(centre.xyz + side * vs_v4.x * (vs_v3.x - 0.5), 1.0);
#ifdef SHADOW
	gl_Position = mul(p, LightViewProj);
	vTexCoord1 = vec4(gl_Position.z / gl_Position.w);
#else
	gl_Position = mul(mul(p, View), Projection);
#endif
	vTexCoord0 = vs_v3;
	vFrontColor = vs_v2;
	fixup();
}
";
            var billboard = new Mgfx();
            billboard.Float("World", VS, 4, 4);
            billboard.Float("View", VS, 4, 4);
            billboard.Float("Projection", VS, 4, 4);
            billboard.Float("LightViewProj", VS, 4, 4);
            billboard.Float("CameraPosition", VS, 3);
            billboard.Texture("Texture");
            // The offset is width × (TexCoord0.x - 0.5), so vertices with x at 0 and 1 sit half
            // the width either side. A width of 2 gives ±1.
            billboard.Technique("Draw", billboard.VertexShader(chain, ParticleAttributes), billboard.PixelShader(pixel, "Texture"));
            // For the shadow map, the strip spreads across the world up axis instead of facing the
            // camera. Texels with alpha under 0.5 are discarded so they cast no shadow, and depth
            // is written in red like ShadowPixel.
            billboard.Technique("CreateShadowMap", billboard.VertexShader("#define SHADOW\n" + chain, ParticleAttributes), billboard.PixelShader(@"
void main()
{
	if (texture2D(ps_s0, vTexCoord0.xy).a < 0.5)
		discard;
	gl_FragColor = vec4(vTexCoord1.x, 0.0, 0.0, 1.0);
}
", "Texture"));
            billboard.Save(contentDir, "Shaders/BillboardShader");
        }
    }
}
