// The Mandelbrot set (z <- z^ZPower + c from z = 0, with c the pixel's point) or, where JULIA is
// defined, the Julia set of CCoord (z <- z^ZPower + CCoord from z at the pixel's point). A point's
// colour is how fast it escapes, times Colour and ColourScale; points that stay bounded are black.
#ifdef GL_ES
precision highp float;
precision mediump int;
#endif

uniform vec4 ps_uniforms_vec4[7];
#define ZPower ps_uniforms_vec4[0].x
#define Pan ps_uniforms_vec4[1].xy
#define Zoom ps_uniforms_vec4[2].x
#define Aspect ps_uniforms_vec4[3].x
#define Colour ps_uniforms_vec4[4].xyz
#define ColourScale ps_uniforms_vec4[5].xyz
#define CCoord ps_uniforms_vec4[6].xy

varying vec4 vTexCoord0;

const int MaxIterations = 64;

vec2 ComplexPower(vec2 z, float p)
{
    if (p == 2.0)
        return vec2(z.x * z.x - z.y * z.y, 2.0 * z.x * z.y);
    float r = length(z);
    if (r == 0.0)
        return vec2(0.0);
    float a = atan(z.y, z.x) * p;
    return pow(r, p) * vec2(cos(a), sin(a));
}

void main()
{
    // The screen spans Zoom across, centred on -Pan; Aspect is height over width.
    vec2 Point = (vTexCoord0.xy - 0.5) * vec2(1.0, Aspect) * Zoom - Pan;
#ifdef JULIA
    vec2 z = Point, c = CCoord;
#else
    vec2 z = vec2(0.0), c = Point;
#endif
    int i;
    for (i = 0; i < MaxIterations; i++)
    {
        z = ComplexPower(z, ZPower) + c;
        if (dot(z, z) > 4.0)
            break;
    }
    float Escape = i == MaxIterations ? 0.0 : float(i) / float(MaxIterations);
    gl_FragColor = vec4(Escape * Colour * ColourScale, 1.0);
}
