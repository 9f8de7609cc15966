// The trail effect's pixel shader (GLSL 1.10): the trail texture plus AddColor, faded by the
// vertex shader's alpha (premultiplied, for BlendState.AlphaBlend).
uniform vec4 ps_uniforms_vec4[1];
uniform sampler2D ps_s0;
varying vec4 vTexCoord;

void main()
{
	vec4 color = texture2D(ps_s0, vec2(fract(vTexCoord.x), vTexCoord.y)) + ps_uniforms_vec4[0];
	gl_FragColor = color * vTexCoord.z;
}
