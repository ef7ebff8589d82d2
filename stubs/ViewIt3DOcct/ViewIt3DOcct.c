/* Stand-in for ViewIt3DOcct, the native OpenCascade bridge of ViewIt3D (a whole CAD kernel that is
 * not rebuilt here). This plain stand-in reads the CARTESIAN_POINT coordinates of a STEP text (or
 * of an IGES file in fixed form, the point (116) and line (110) entities of its parameter section)
 * and hands back one part, named after the first PRODUCT (the IGES sender's product id, or the
 * file), whose mesh is the points' bounding box; the write functions write that box as plain
 * ISO-10303-21 text. It exports none of
 * the licence functions (svo_license_status, svo_machine_fingerprint, svo_set_license), so the
 * program's own managed licence rules stay in force. Built by ViewIt3DOcct.targets (gcc). */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <locale.h>
#include <math.h>
#include <setjmp.h>
#include <signal.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* Progress callback of the managed side (cdecl): a nonzero return asks to stop loading. */
typedef int (*progress_fn)(int stage, double fraction, const uint16_t *text);

/* One loaded model: a single part, the bounding box of the file's points. */
typedef struct {
    double lo[3], hi[3];
    long points;
    uint16_t name[256];      /* UTF-16, NUL-terminated */
    double pose[12];         /* row-major 3x4, applied to written points */
    int replaced;            /* the written part takes the box rlo..rhi of a replacement file */
    double rlo[3], rhi[3];
    unsigned char faces[6];  /* 1 keeps the face when writing: -X, +X, -Y, +Y, -Z, +Z */
    char notes[128];
} model_t;

/* Corner order of a face: (u,v) bits, counter-clockwise seen along +axis. */
static const int cu[4] = {0, 1, 1, 0}, cv[4] = {0, 0, 1, 1};

/* Numbers are read and written in the C locale whatever the process has set. */
static locale_t c_locale(void)
{
    static locale_t c;
    if (!c) c = newlocale(LC_ALL_MASK, "C", (locale_t)0);
    return c;
}

static void fail(char *error, int length, const char *format, ...)
{
    if (!error || length <= 0) return;
    va_list args;
    va_start(args, format);
    vsnprintf(error, (size_t)length, format, args);
    va_end(args);
}

static int report(progress_fn progress, int stage, double fraction, const uint16_t *text)
{
    return progress && progress(stage, fraction, text) != 0;
}

/* UTF-16 to a newly allocated UTF-8 string (for fopen). */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 63)); *o++ = (char)(0x80 | (c >> 6 & 63)); *o++ = (char)(0x80 | (c & 63)); }
    }
    *o = 0;
    return out;
}

/* Reads a whole file, NUL-terminated; NULL with the error set when it can't be read. */
static char *read_all(const uint16_t *path, long *length, char *error, int errorLength)
{
    char *name = utf8(path), *text = NULL;
    errno = 0;
    FILE *f = name ? fopen(name, "rb") : NULL;
    if (f && fseek(f, 0, SEEK_END) == 0 && (*length = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0
        && (text = malloc((size_t)*length + 1)) && fread(text, 1, (size_t)*length, f) == (size_t)*length)
        text[*length] = 0;
    else {
        fail(error, errorLength, "%s lässt sich nicht lesen: %s", name ? name : "?", strerror(errno ? errno : EIO));
        free(text);
        text = NULL;
    }
    if (f) fclose(f);
    free(name);
    return text;
}

/* Skips a STEP string whose opening quote is at p[-1]; doubled quotes stand for one. */
static const char *after_string(const char *p)
{
    while (*p && (*p != '\'' || p[1] == '\'')) p += *p == '\'' ? 2 : 1;
    return *p ? p + 1 : p;
}

/* Widens the first quoted string from p on (Latin-1, as STEP strings are) into name. */
static void first_string(const char *p, uint16_t *name, int length)
{
    while (*p && isspace((unsigned char)*p)) p++;
    if (*p != '\'') return;
    int n = 0;
    for (p++; *p && (*p != '\'' || p[1] == '\'') && n < length - 1; p += *p == '\'' ? 2 : 1)
        name[n++] = (unsigned char)*p;
    name[n] = 0;
}

/* An IGES file in fixed form: its first record has the section letter S (or G) in column 73 and
 * its sequence number ending in column 80. */
static int is_iges(const char *text)
{
    return strcspn(text, "\r\n") >= 80 && (text[72] == 'S' || text[72] == 'G') && isdigit((unsigned char)text[79]);
}

/* Columns 1..columns of the records of one IGES section, joined; a record ends at a line break or
 * after 80 columns. */
static char *iges_section(const char *text, char letter, int columns)
{
    char *out = malloc(strlen(text) + 1);
    size_t n = 0;
    if (!out) return NULL;
    for (const char *p = text; *p; ) {
        size_t length = strcspn(p, "\r\n");
        if (length > 80) length = 80;
        if (length >= 73 && p[72] == letter) memcpy(out + n, p, (size_t)columns), n += (size_t)columns;
        p += length;
        if (*p == '\r') p++;
        if (*p == '\n') p++;
    }
    out[n] = 0;
    return out;
}

/* Reads one IGES parameter at *p into value (a Hollerith string nH... without its count, other
 * parameters without blanks); returns the delimiter that ends it, pd or rd, with *p past it, or 0
 * at the end of the text. */
static char iges_param(const char **p, char pd, char rd, char *value, int length)
{
    const char *s = *p;
    char *end = NULL;
    int n = 0;
    while (*s == ' ') s++;
    long count = isdigit((unsigned char)*s) ? strtol(s, &end, 10) : 0;
    if (count > 0 && *end == 'H')
        for (s = end + 1; count > 0 && *s; count--, s++) if (n < length - 1) value[n++] = *s;
    for (; *s && *s != pd && *s != rd; s++) if (*s != ' ' && n < length - 1) value[n++] = *s;
    value[n] = 0;
    *p = *s ? s + 1 : s;
    return *s;
}

/* Reads the delimiters of an IGES global section (redefined by its first two parameters, else ','
 * and ';') and, if name is given, the sender's product id, its third parameter, widened (Latin-1). */
static void iges_global(const char *g, char *pd, char *rd, uint16_t *name)
{
    char value[256];
    *pd = ',', *rd = ';';
    if (g[0] == '1' && g[1] == 'H' && g[2]) *pd = g[2];
    iges_param(&g, *pd, *rd, value, sizeof value);
    if (g[0] == '1' && g[1] == 'H' && g[2]) *rd = g[2];
    if (iges_param(&g, *pd, *rd, value, sizeof value) != *pd || !name) return;
    iges_param(&g, *pd, *rd, value, sizeof value);
    int n = 0;
    for (; value[n]; n++) name[n] = (unsigned char)value[n];
    name[n] = 0;
}

/* Scans the point (116) and line (110) entities of an IGES parameter section into the box lo..hi;
 * returns the point count (two a line), or -1 when the progress callback asked to stop. */
static long scan_iges(const char *text, double *lo, double *hi, progress_fn progress)
{
    char *g = iges_section(text, 'G', 72), *data = iges_section(text, 'P', 64), pd, rd, value[64];
    long count = 0, length = data ? (long)strlen(data) : 0, next = 1 << 22;
    if (!g || !data) { free(g); free(data); return 0; }
    iges_global(g, &pd, &rd, NULL);
    locale_t old = uselocale(c_locale());
    for (const char *p = data; *p; ) {
        if (p - data >= next) {
            next += 1 << 22;
            if (report(progress, 1, (double)(p - data) / length, NULL)) { count = -1; break; }
        }
        char d = iges_param(&p, pd, rd, value, sizeof value);
        int type = atoi(value), k = 0, wanted = type == 110 ? 6 : type == 116 ? 3 : 0;
        double v[6] = {0};
        for (; d == pd && k < wanted; k++) {
            d = iges_param(&p, pd, rd, value, sizeof value);
            for (char *e = value; *e; e++) if (*e == 'D' || *e == 'd') *e = 'E';
            v[k] = strtod(value, NULL);
        }
        while (d == pd) d = iges_param(&p, pd, rd, value, sizeof value);
        for (int j = 0; k == wanted && j < wanted; j += 3, count++)
            for (int i = 0; i < 3; i++) {
                if (count == 0 || v[j + i] < lo[i]) lo[i] = v[j + i];
                if (count == 0 || v[j + i] > hi[i]) hi[i] = v[j + i];
            }
    }
    uselocale(old);
    free(g);
    free(data);
    return count;
}

/* Scans the text for CARTESIAN_POINT coordinates into the box lo..hi; returns the point count,
 * or -1 when the progress callback asked to stop. */
static long scan_points(const char *text, long length, double *lo, double *hi, progress_fn progress)
{
    if (is_iges(text)) return scan_iges(text, lo, hi, progress);
    long count = 0, next = 1 << 22;
    locale_t old = uselocale(c_locale());
    for (const char *p = text; (p = strstr(p, "CARTESIAN_POINT")); ) {
        p += 15;
        if (p - text >= next) {
            next += 1 << 22;
            if (report(progress, 1, (double)(p - text) / length, NULL)) { count = -1; break; }
        }
        while (isspace((unsigned char)*p)) p++;
        if (*p != '(') continue;
        for (p++; isspace((unsigned char)*p); p++) {}
        if (*p == '\'') p = after_string(p + 1);
        while (*p && *p != '(' && *p != ';') p++;
        if (*p != '(') continue;
        double v[3] = {0, 0, 0};
        int k = 0;
        for (p++; k < 3; k++) {
            char *end;
            v[k] = strtod(p, &end);
            if (end == p) break;
            for (p = end; isspace((unsigned char)*p) || *p == ','; p++) {}
        }
        if (k == 0) continue;
        for (int i = 0; i < 3; i++) {
            if (count == 0 || v[i] < lo[i]) lo[i] = v[i];
            if (count == 0 || v[i] > hi[i]) hi[i] = v[i];
        }
        count++;
    }
    uselocale(old);
    return count;
}

/* Part name: the first string of the first PRODUCT record (of an IGES file: the sender's product
 * id), else the file name without extension. */
static void part_name(const char *text, const uint16_t *path, uint16_t *name)
{
    name[0] = 0;
    if (is_iges(text)) {
        char *g = iges_section(text, 'G', 72), pd, rd;
        if (g) iges_global(g, &pd, &rd, name);
        free(g);
    }
    else for (const char *p = text; (p = strstr(p, "PRODUCT")); p += 7) {
        if (p > text && (isalnum((unsigned char)p[-1]) || p[-1] == '_')) continue;
        const char *q = p + 7;
        while (isspace((unsigned char)*q)) q++;
        if (*q != '(') continue;
        first_string(q + 1, name, 256);
        break;
    }
    if (name[0]) return;
    const uint16_t *start = path, *dot = NULL;
    for (const uint16_t *s = path; *s; s++)
        if (*s == '/' || *s == '\\') start = s + 1, dot = NULL;
        else if (*s == '.') dot = s;
    int n = 0;
    for (const uint16_t *s = start; *s && s != dot && n < 255; s++) name[n++] = *s;
    name[n] = 0;
}

EXPORT model_t *svo_load(const uint16_t *path, double quality, int splitBodies, progress_fn progress,
    int *partCount, char *error, int errorLength)
{
    (void)quality; (void)splitBodies;  /* a box has one tessellation and one body */
    *partCount = 0;
    if (report(progress, 1, 0, NULL)) return NULL;
    long length = 0;
    char *text = read_all(path, &length, error, errorLength);
    if (!text) return NULL;
    model_t *m = calloc(1, sizeof *m);
    long points = m ? scan_points(text, length, m->lo, m->hi, progress) : -1;
    /* No point: the error stays empty, so the importer gives its own message. */
    if (points > 0 && !report(progress, 1, 1, NULL) && !report(progress, 2, 0, NULL)) {
        m->points = points;
        part_name(text, path, m->name);
        m->pose[0] = m->pose[5] = m->pose[10] = 1;
        memset(m->faces, 1, sizeof m->faces);
        snprintf(m->notes, sizeof m->notes, "Quader um %ld Punkte (Ersatz der CAD-Brücke)", points);
        static const uint16_t assembled[] = {'1', ' ', '/', ' ', '1', 0};
        if (!report(progress, 2, 1, NULL) && !report(progress, 3, 0, NULL)
            && !report(progress, 3, 0.8, NULL) && !report(progress, 3, 1, assembled)) {
            free(text);
            *partCount = 1;
            return m;
        }
    }
    free(text);
    free(m);
    return NULL;
}

EXPORT void svo_free(model_t *model) { free(model); }

EXPORT int svo_part_info(model_t *m, int index, uint16_t *name, int nameLength,
    int *vertexCount, int *indexCount, int *hasColors)
{
    *vertexCount = *indexCount = *hasColors = 0;
    if (!m || index != 0) return 0;
    int n = 0;
    for (; m->name[n] && n < nameLength - 1; n++) name[n] = m->name[n];
    if (nameLength > 0) name[n] = 0;
    *vertexCount = 24;  /* four corners a face, so each face keeps its own normal */
    *indexCount = 36;
    return 1;
}

EXPORT int svo_part_stats(model_t *m, int index, int *definition, int *faces, int *holes, double *values)
{
    *definition = *faces = *holes = 0;
    if (!m || index != 0) return 0;
    double x = m->hi[0] - m->lo[0], y = m->hi[1] - m->lo[1], z = m->hi[2] - m->lo[2];
    double v[7] = {2 * (x * y + y * z + z * x), x * y * z, x, y, z, 0, 0};  /* area, volume, size, no hole or radius */
    memcpy(values, v, sizeof v);
    *faces = 6;
    return 1;
}

EXPORT int svo_part_data(model_t *m, int index, float *positions, float *normals, uint32_t *colors, uint32_t *indices)
{
    (void)colors;  /* hasColors is 0 */
    if (!m || index != 0) return 0;
    for (int f = 0; f < 6; f++) {
        int a = f / 2, side = f % 2, u = (a + 1) % 3, v = (a + 2) % 3;
        for (int k = 0; k < 4; k++) {
            int q = side ? k : 3 - k;  /* reversed on the low side, so the triangles face outward */
            float *p = positions + (f * 4 + k) * 3, *n = normals + (f * 4 + k) * 3;
            p[a] = (float)(side ? m->hi[a] : m->lo[a]);
            p[u] = (float)(cu[q] ? m->hi[u] : m->lo[u]);
            p[v] = (float)(cv[q] ? m->hi[v] : m->lo[v]);
            n[a] = side ? 1.0f : -1.0f;
            n[u] = n[v] = 0;
        }
        uint32_t b = (uint32_t)f * 4, tri[6] = {b, b + 1, b + 2, b, b + 2, b + 3};
        memcpy(indices + f * 6, tri, sizeof tri);
    }
    return 1;
}

/* The twelve box edges, six floats each; a NULL buffer asks only for the float count. */
EXPORT int svo_part_edges(model_t *m, int index, float *segments)
{
    if (!m || index != 0) return 0;
    for (int e = 0; segments && e < 12; e++) {
        int a = e / 4, u = (a + 1) % 3, v = (a + 2) % 3;
        float *s = segments + e * 6;
        for (int end = 0; end < 2; end++) {
            s[end * 3 + a] = (float)(end ? m->hi[a] : m->lo[a]);
            s[end * 3 + u] = (float)(e & 1 ? m->hi[u] : m->lo[u]);
            s[end * 3 + v] = (float)(e & 2 ? m->hi[v] : m->lo[v]);
        }
    }
    return 72;
}

/* Six plane faces (kind 0) of two triangles each; NULL arrays ask only for the count. */
EXPORT int svo_part_faces(model_t *m, int index, int *faceIndex, int *firstTriangle, int *kind, float *radius, float *hole)
{
    if (!m || index != 0) return 0;
    for (int f = 0; faceIndex && f < 6; f++) {
        faceIndex[f] = f;
        firstTriangle[f] = f * 2;
        kind[f] = 0;
        radius[f] = hole[f] = 0;
    }
    return 6;
}

/* Accepts rotation, translation and uniform scale; rejects mirroring or distorting poses. */
EXPORT int svo_set_pose(model_t *m, const double *t)
{
    double det = t[0] * (t[5] * t[10] - t[6] * t[9]) - t[1] * (t[4] * t[10] - t[6] * t[8])
               + t[2] * (t[4] * t[9] - t[5] * t[8]);
    if (!m || !(det > 1e-12)) return 0;
    double s2 = pow(cbrt(det), 2);
    for (int i = 0; i < 3; i++)
        for (int j = i; j < 3; j++) {
            double dot = t[i * 4] * t[j * 4] + t[i * 4 + 1] * t[j * 4 + 1] + t[i * 4 + 2] * t[j * 4 + 2];
            if (fabs(dot - (i == j ? s2 : 0)) > 1e-6 * s2) return 0;
        }
    memcpy(m->pose, t, sizeof m->pose);
    return 1;
}

/* The shape of another file (its point box) takes the place of part definition 0. */
EXPORT int svo_set_replacement(model_t *m, int definition, const uint16_t *path, char *error, int errorLength)
{
    if (!m || definition != 0) { fail(error, errorLength, "Teildefinition %d gibt es nicht.", definition); return 0; }
    long length = 0;
    char *text = read_all(path, &length, error, errorLength);
    if (!text) return 0;
    long points = scan_points(text, length, m->rlo, m->rhi, NULL);
    free(text);
    if (points <= 0) { fail(error, errorLength, "Die Ersatzdatei enthält keine Punkte."); return 0; }
    m->replaced = 1;
    return 1;
}

EXPORT void svo_set_face_filter(model_t *m, int definition, const unsigned char *keep, int count)
{
    if (!m || definition != 0) return;
    for (int f = 0; f < 6; f++) m->faces[f] = f < count ? keep[f] != 0 : 1;
}

static void put_string(FILE *f, const uint16_t *s)
{
    fputc('\'', f);
    for (; *s; s++)
        if (*s == '\'') fputs("''", f);
        else if (*s == '\\') fputs("\\\\", f);
        else if (*s >= 32 && *s < 127) fputc(*s, f);
        else fprintf(f, "\\X2\\%04X\\X0\\", *s);
    fputc('\'', f);
}

/* A STEP real always carries a decimal point. */
static void put_real(FILE *f, double value)
{
    char text[40];
    snprintf(text, sizeof text, "%.15G", value);
    char *e = strchr(text, 'E');
    if (strchr(text, '.')) fputs(text, f);
    else if (e) fprintf(f, "%.*s.%s", (int)(e - text), text, e);
    else fprintf(f, "%s.", text);
}

/* Writes one product named name with the (posed) corners of the kept faces, if withPart. */
static int write_box(const model_t *m, const uint16_t *path, const uint16_t *name, int withPart, char *error, int errorLength)
{
    char *file = utf8(path);
    FILE *f = file ? fopen(file, "w") : NULL;
    if (!f) {
        fail(error, errorLength, "%s lässt sich nicht schreiben: %s", file ? file : "?", strerror(errno ? errno : EIO));
        free(file);
        return 0;
    }
    free(file);
    locale_t old = uselocale(c_locale());
    fputs("ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION(('ViewIt3D'),'2;1');\nFILE_NAME(", f);
    put_string(f, name);
    fputs(",'',(''),(''),'ViewIt3DOcct (Ersatz)','','');\nFILE_SCHEMA(('AUTOMOTIVE_DESIGN'));\nENDSEC;\nDATA;\n"
          "#1=APPLICATION_CONTEXT('mechanical design');\n#2=PRODUCT_CONTEXT('',#1,'mechanical');\n#3=PRODUCT(", f);
    put_string(f, name);
    fputc(',', f);
    put_string(f, name);
    fputs(",'',(#2));\n#4=PRODUCT_DEFINITION_FORMATION('','',#3);\n"
          "#5=PRODUCT_DEFINITION_CONTEXT('part definition',#1,'design');\n#6=PRODUCT_DEFINITION('design','',#4,#5);\n", f);
    const double *lo = m->replaced ? m->rlo : m->lo, *hi = m->replaced ? m->rhi : m->hi;
    int used[8] = {0};
    for (int face = 0; withPart && face < 6; face++) {
        int a = face / 2, u = (a + 1) % 3, v = (a + 2) % 3;
        for (int k = 0; m->faces[face] && k < 4; k++) used[(face % 2) << a | cu[k] << u | cv[k] << v] = 1;
    }
    for (int c = 0; c < 8; c++) {
        if (!used[c]) continue;
        double p[3] = {c & 1 ? hi[0] : lo[0], c & 2 ? hi[1] : lo[1], c & 4 ? hi[2] : lo[2]};
        fprintf(f, "#%d=CARTESIAN_POINT('',(", 10 + c);
        for (int i = 0; i < 3; i++) {
            const double *r = m->pose + i * 4;
            put_real(f, r[0] * p[0] + r[1] * p[1] + r[2] * p[2] + r[3]);
            fputs(i < 2 ? "," : "));\n", f);
        }
    }
    fputs("ENDSEC;\nEND-ISO-10303-21;\n", f);
    uselocale(old);
    int broken = ferror(f);
    if (fclose(f) != 0 || broken) { fail(error, errorLength, "Die STEP-Datei ließ sich nicht vollständig schreiben."); return 0; }
    return 1;
}

/* Writes the kept part under the root name; returns the number of parts written, -1 on failure. */
EXPORT int svo_write_step(model_t *m, const unsigned char *keep, const uint16_t *path, const uint16_t *rootName,
    char *error, int errorLength)
{
    if (!m) return -1;
    return write_box(m, path, rootName, keep[0] != 0, error, errorLength) ? keep[0] != 0 : -1;
}

EXPORT int svo_write_part(model_t *m, int index, const uint16_t *path, char *error, int errorLength)
{
    if (!m || index != 0) { fail(error, errorLength, "Teil %d gibt es nicht.", index); return 0; }
    return write_box(m, path, m->name, 1, error, errorLength);
}

/* A box is already as simple as it gets: it is written as it is. values: faces before, after,
 * volume before, after, box deviation, segments. */
EXPORT int svo_simplify_part(model_t *m, int index, const uint16_t *path, double *values, uint16_t *warning, int warningLength)
{
    if (warningLength > 0) warning[0] = 0;
    memset(values, 0, 6 * sizeof *values);
    if (!m || index != 0) return 0;
    double volume = (m->hi[0] - m->lo[0]) * (m->hi[1] - m->lo[1]) * (m->hi[2] - m->lo[2]);
    double v[6] = {6, 6, volume, volume, 0, 1};
    memcpy(values, v, sizeof v);
    char error[256] = "";
    if (write_box(m, path, m->name, 1, error, sizeof error)) return 1;
    for (int i = 0; error[i] && i < warningLength - 1; i++) warning[i] = (unsigned char)error[i], warning[i + 1] = 0;
    return 0;
}

/* The model's notes as UTF-8; returns the length without the terminating NUL. */
EXPORT int svo_model_notes(model_t *m, char *buffer, int length)
{
    int n = m ? (int)strlen(m->notes) : 0;
    if (buffer && length > 0) snprintf(buffer, (size_t)length, "%s", m ? m->notes : "");
    return n;
}

/* Parasolid transmit data is beyond this stand-in: it counts no bodies and loads nothing. */
EXPORT int svo_parasolid_bodies(const unsigned char *data, int length) { (void)data; (void)length; return 0; }

EXPORT model_t *svo_load_parasolid(const unsigned char *data, const int *lengths, int count, double quality,
    int splitBodies, progress_fn progress, int *partCount, int *bodyCount, char *error, int errorLength)
{
    (void)data; (void)lengths; (void)count; (void)quality; (void)splitBodies; (void)progress;
    *partCount = *bodyCount = 0;
    fail(error, errorLength, "Parasolid-Daten liest der Ersatz der CAD-Brücke nicht.");
    return NULL;
}

static sigjmp_buf crash_jump;
static void crash_caught(int signal) { (void)signal; siglongjmp(crash_jump, 1); }

#pragma GCC diagnostic ignored "-Winfinite-recursion"  /* the overflow is the point */
static int CrashTestOverflow(int depth)
{
    volatile char pad[1024];
    pad[0] = (char)depth;
    return CrashTestOverflow(depth + 1) + pad[0];
}

/* Crash hook: 1 writes through a null pointer, 2 overflows the stack, 3 faults and catches it. */
EXPORT int svo_crash_test(int kind)
{
    volatile int *volatile nowhere = NULL;
    if (kind == 1) { *nowhere = 1; return 1; }
    if (kind == 2) return CrashTestOverflow(0);
    if (kind != 3) return 0;
    struct sigaction caught, previous;
    memset(&caught, 0, sizeof caught);
    caught.sa_handler = crash_caught;
    sigaction(SIGSEGV, &caught, &previous);
    volatile int fault = 0;
    if (sigsetjmp(crash_jump, 1) == 0) *nowhere = 1;
    else fault = 1;
    sigaction(SIGSEGV, &previous, NULL);
    return fault;
}
