// The trail effect's vertex shader (GLSL 1.10). Registers 0-11 hold World, View and Projection,
// column by column; register 12 holds TrailLength, SegmentLength, LeadDistance and UVFlip.
uniform vec4 vs_uniforms_vec4[13];
uniform vec4 posFixup;
attribute vec4 vs_v0;
attribute vec4 vs_v1;
varying vec4 vTexCoord;

void main()
{
	mat4 world = mat4(vs_uniforms_vec4[0], vs_uniforms_vec4[1], vs_uniforms_vec4[2], vs_uniforms_vec4[3]);
	mat4 view = mat4(vs_uniforms_vec4[4], vs_uniforms_vec4[5], vs_uniforms_vec4[6], vs_uniforms_vec4[7]);
	mat4 projection = mat4(vs_uniforms_vec4[8], vs_uniforms_vec4[9], vs_uniforms_vec4[10], vs_uniforms_vec4[11]);
	vec4 trail = vs_uniforms_vec4[12];
	gl_Position = vs_v0 * world * view * projection;

	// u repeats the texture every SegmentLength of distance; v flips with UVFlip; the alpha
	// falls to 0 at TrailLength behind the head.
	vTexCoord.x = vs_v1.x / trail.y;
	vTexCoord.y = trail.w < 0.0 ? 1.0 - vs_v1.y : vs_v1.y;
	vTexCoord.z = clamp(1.0 - (trail.z - vs_v1.x) / trail.x, 0.0, 1.0);
	vTexCoord.w = 0.0;

	gl_Position.y = gl_Position.y * posFixup.y;
	gl_Position.xy += posFixup.zw * gl_Position.ww;
	gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}
