/* Stand-in for the two kernel32 functions that ArquivoINI calls, Windows' private profile (INI file)
   functions WritePrivateProfileString and GetPrivateProfileString, which Mono does not have. Built as
   libkernel32.so beside InstalacaoUtil.dll, where Mono looks for "kernel32"; strings arrive as UTF-8.
   Section and key names match without regard to case, as on Windows. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

struct found {
    const char *insert_at;             /* after the section's last non-blank line: where a new key goes */
    const char *line, *line_end;       /* the key's line, without its line break */
    const char *value, *value_end;     /* the key's value, trimmed */
};

static char *read_all(const char *path, long *len)
{
    char *text;
    FILE *f = fopen(path, "rb");
    if (!f) {
        *len = 0;
        return calloc(1, 1);
    }
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    rewind(f);
    text = malloc(*len + 1);
    *len = fread(text, 1, *len, f);
    text[*len] = 0;
    fclose(f);
    return text;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && isspace((unsigned char)**b)) (*b)++;
    while (*e > *b && isspace((unsigned char)(*e)[-1])) (*e)--;
}

static int same(const char *b, const char *e, const char *name)
{
    return (size_t)(e - b) == strlen(name) && strncasecmp(b, name, e - b) == 0;
}

/* Returns 2 when the key is in the section, 1 when only the section is there, 0 when neither. */
static int find(const char *text, const char *section, const char *key, struct found *f)
{
    int in = 0, seen = 0;
    const char *b = text;
    while (*b) {
        const char *e = strchr(b, '\n');
        const char *next = e ? e + 1 : b + strlen(b);
        const char *tb = b, *te = e ? e : next, *eq, *close;
        trim(&tb, &te);
        close = tb < te && *tb == '[' ? memchr(tb, ']', te - tb) : NULL;
        if (close) {
            const char *nb = tb + 1, *ne = close;
            if (seen)
                return 1;
            trim(&nb, &ne);
            in = seen = same(nb, ne, section);
            f->insert_at = next;
        } else if (in && tb < te) {
            f->insert_at = next;
            eq = memchr(tb, '=', te - tb);
            if (eq) {
                const char *kb = tb, *ke = eq;
                trim(&kb, &ke);
                if (same(kb, ke, key)) {
                    f->line = b;
                    f->line_end = te;
                    f->value = eq + 1;
                    f->value_end = te;
                    trim(&f->value, &f->value_end);
                    return 2;
                }
            }
        }
        b = next;
    }
    return seen;
}

/* Sets key=value in [section]: replaces the key's line, or adds the key at the end of its section, or
   the section at the end of the file, which is created when missing. Every other line stays. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    long len;
    char *text = read_all(path, &len);
    const char *nl = strstr(text, "\r\n") ? "\r\n" : "\n";
    struct found f;
    int where = find(text, section, key, &f);
    const char *cut = where == 2 ? f.line : where == 1 ? f.insert_at : text + len;
    const char *rest = where == 2 ? f.line_end : cut;
    FILE *out = fopen(path, "wb");
    if (!out) {
        free(text);
        return 0;
    }
    fwrite(text, 1, cut - text, out);
    if (where != 2 && cut > text && cut[-1] != '\n')
        fputs(nl, out);
    if (where == 0)
        fprintf(out, "[%s]%s", section, nl);
    fprintf(out, "%s=%s%s", key, value, where == 2 ? "" : nl);
    fputs(rest, out);
    fclose(out);
    free(text);
    return 1;
}

/* Copies the key's value (without enclosing quotes, as Windows does), or the default when the section
   or key is missing, cut to fit size with its terminating null; returns the characters copied. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *path)
{
    long len;
    char *text = read_all(path, &len);
    struct found f;
    const char *vb = def, *ve = def + strlen(def);
    int n = 0;
    if (find(text, section, key, &f) == 2) {
        vb = f.value;
        ve = f.value_end;
        if (ve - vb >= 2 && (*vb == '"' || *vb == '\'') && ve[-1] == *vb) {
            vb++;
            ve--;
        }
    }
    if (size > 0) {
        n = ve - vb < size - 1 ? (int)(ve - vb) : size - 1;
        memcpy(buf, vb, n);
        buf[n] = 0;
    }
    free(text);
    return n;
}
