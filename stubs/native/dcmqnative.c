// Stand-in for the codec module's native half: the Windows and C-runtime entry points Module1 reaches, libjpeg (version 62) over Debian's libjpeg-turbo, and OpenJPEG 1 over Debian's OpenJPEG 2.
#include <setjmp.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <jpeglib.h>
#include <jerror.h>
#include <openjpeg-2.5/openjpeg.h>

static uintptr_t cookie;

void __security_init_cookie(void)
{
	uintptr_t c = 0, none = 0;
	if (cookie) return;
	getrandom(&c, sizeof c, 0);
	__atomic_compare_exchange_n(&cookie, &none, c | 1, 0, __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST);
}

void *EncodePointer(void *p) { __security_init_cookie(); return (void *)((uintptr_t)p ^ cookie); }
void *DecodePointer(void *p) { return EncodePointer(p); }
void _cexit(void) { fflush(NULL); }
void *new(size_t n) { return malloc(n ? n : 1); }
void delete(void *p, size_t n) { free(p); }

/* libjpeg: an error stores its text in err->msg_parm.s, sets err->msg_code to -1 and returns to the wrapper, which
   returns 0; later calls on the same error manager do nothing. */
static __thread jmp_buf *jump;

static void fail(j_common_ptr c)
{
	char m[JMSG_LENGTH_MAX];
	c->err->format_message(c, m);
	snprintf(c->err->msg_parm.s, JMSG_STR_PARM_MAX, "%.79s", m);
	c->err->msg_code = -1;
	longjmp(*jump, 1);
}

static void quiet(j_common_ptr c) { }

#define TRY(c, bad, ...) do { \
	jmp_buf b, *outer = jump; \
	if ((c)->err->msg_code == -1) return bad; \
	jump = &b; \
	if (setjmp(b)) { jump = outer; return bad; } \
	__VA_ARGS__; \
	jump = outer; } while (0)

struct jpeg_error_mgr *jpeg8_std_error(struct jpeg_error_mgr *e)
{
	jpeg_std_error(e);
	e->error_exit = fail;
	e->output_message = quiet;
	return e;
}

// 62 and 624 are the version and structure size of the build Module1 was made for; Debian's differ in size only.
void jpeg8_CreateDecompress(j_decompress_ptr c, int version, size_t size)
{
	TRY(c, , if (version != 62) ERREXIT2(c, JERR_BAD_LIB_VERSION, 62, version);
		if (size != 624) ERREXIT2(c, JERR_BAD_STRUCT_SIZE, 624, (int)size);
		jpeg_CreateDecompress(c, JPEG_LIB_VERSION, sizeof *c));
}

int jpeg8_read_header(j_decompress_ptr c, int require) { int r = 0; TRY(c, 0, r = jpeg_read_header(c, require)); return r; }
int jpeg8_start_decompress(j_decompress_ptr c) { int r = 0; TRY(c, 0, r = jpeg_start_decompress(c)); return r; }
unsigned jpeg8_read_scanlines(j_decompress_ptr c, JSAMPARRAY s, unsigned n) { unsigned r = 0; TRY(c, 0, r = jpeg_read_scanlines(c, s, n)); return r; }
int jpeg8_resync_to_restart(j_decompress_ptr c, int desired) { int r = 0; TRY(c, 0, r = jpeg_resync_to_restart(c, desired)); return r; }
void jpeg8_destroy_decompress(j_decompress_ptr c) { jpeg_destroy_decompress(c); }

// No Debian package builds libjpeg with 12- or 16-bit samples: creating such a decompressor reports that error.
#define NO_JPEG(n) \
	struct jpeg_error_mgr *jpeg##n##_std_error(struct jpeg_error_mgr *e) { return jpeg8_std_error(e); } \
	void jpeg##n##_CreateDecompress(j_decompress_ptr c, int version, size_t size) { \
		snprintf(c->err->msg_parm.s, JMSG_STR_PARM_MAX, "No %d-bit JPEG library is installed", n); \
		c->err->msg_code = -1; } \
	void jpeg##n##_destroy_decompress(j_decompress_ptr c) { }
NO_JPEG(12)
NO_JPEG(16)

/* OpenJPEG 1 over OpenJPEG 2. opj_set_default_decoder_parameters, opj_create_decompress, opj_setup_decoder and
   opj_image_destroy keep their OpenJPEG 1 form and come from libopenjp2, a dependency of this library. A decompressor
   is an OpenJPEG 2 codec; a cio is a memory stream. */
typedef struct { unsigned char *data; int length, position; } cio;

cio *opj_cio_open(void *info, unsigned char *data, int length)
{
	cio *c = malloc(sizeof *c);
	c->data = data;
	c->length = length;
	c->position = 0;
	return c;
}

void opj_cio_close(cio *c) { free(c); }
int cio_tell(cio *c) { return c->position; }
void opj_destroy_decompress(opj_codec_t *d) { opj_destroy_codec(d); }

static OPJ_SIZE_T cio_read(void *p, OPJ_SIZE_T n, void *u)
{
	cio *c = u;
	OPJ_SIZE_T left = c->length - c->position;
	if (!left) return (OPJ_SIZE_T)-1;
	if (n > left) n = left;
	memcpy(p, c->data + c->position, n);
	c->position += n;
	return n;
}

static OPJ_OFF_T cio_skip(OPJ_OFF_T n, void *u)
{
	cio *c = u;
	if (n > c->length - c->position) n = c->length - c->position;
	if (n < -c->position) n = -c->position;
	c->position += n;
	return n;
}

static OPJ_BOOL cio_seek(OPJ_OFF_T n, void *u)
{
	cio *c = u;
	if (n < 0 || n > c->length) return OPJ_FALSE;
	c->position = n;
	return OPJ_TRUE;
}

// opj_decode(dinfo, cio) of OpenJPEG 1; exported under another name, since OpenJPEG 2 has an opj_decode of its own.
opj_image_t *opj1_decode(opj_codec_t *d, cio *c)
{
	opj_image_t *image = NULL;
	opj_stream_t *s = opj_stream_create(OPJ_J2K_STREAM_CHUNK_SIZE, OPJ_TRUE);
	opj_stream_set_user_data(s, c, NULL);
	opj_stream_set_user_data_length(s, c->length - c->position);
	opj_stream_set_read_function(s, cio_read);
	opj_stream_set_skip_function(s, cio_skip);
	opj_stream_set_seek_function(s, cio_seek);
	if (!opj_read_header(s, d, &image) || !opj_decode(d, s, image) || !opj_end_decompress(d, s)) {
		opj_image_destroy(image);
		image = NULL;
	}
	opj_stream_destroy(s);
	return image;
}
