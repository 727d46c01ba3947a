using System;
using System.Runtime.InteropServices;

// Where native code reads a struct, its layout is the Debian library's on 64-bit Linux; opaque ones are empty.

internal unsafe struct gcroot
{
	// The GCHandle of the string, as a pointer-sized word.
	internal void* handle;
}

internal enum __scrt_native_startup_state
{
	uninitialized,
	initializing,
	initialized
}

internal struct __std_exception_data { }

internal struct _EXCEPTION_POINTERS { }

// libjpeg-turbo 2.1, JPEG_LIB_VERSION 62: struct jpeg_decompress_struct, 632 bytes.
[StructLayout(LayoutKind.Explicit, Size = 632)]
internal unsafe struct jpeg_decompress_struct
{
	[FieldOffset(0)] internal jpeg_error_mgr* err;
	[FieldOffset(40)] internal jpeg_source_mgr* src;
	[FieldOffset(136)] internal uint output_width;
	[FieldOffset(140)] internal uint output_height;
	[FieldOffset(148)] internal int output_components;
	[FieldOffset(168)] internal uint output_scanline;
}

[StructLayout(LayoutKind.Sequential, Size = 520)]
internal struct jpeg_compress_struct { }

[StructLayout(LayoutKind.Explicit, Size = 168)]
internal unsafe struct jpeg_error_mgr
{
	// The stand-in library sets msg_code to -1 and the message text into msg_parm when libjpeg fails.
	[FieldOffset(40)] internal int msg_code;
	[FieldOffset(44)] internal fixed sbyte msg_parm[80];
}

internal unsafe struct jpeg_source_mgr
{
	internal byte* next_input_byte;
	internal nuint bytes_in_buffer;
	internal void* init_source;
	internal void* fill_input_buffer;
	internal void* skip_input_data;
	internal void* resync_to_restart;
	internal void* term_source;
}

internal enum J_COLOR_SPACE { JCS_UNKNOWN }

// CharLS 2 legacy API.
[StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct JlsParameters
{
	internal int width;
	internal int height;
	internal int bitsPerSample;
	internal int stride;
	internal int components;
}

namespace charls
{
	internal enum ApiResult { OK }
}

// OpenJPEG: a decompressor (opj_dinfo) is an OpenJPEG 2 codec, a cio the stand-in library's memory stream.
internal struct opj_dinfo { }
internal struct opj_cinfo { }
internal struct opj_cio { }
internal struct opj_common_struct { }
internal struct opj_event_mgr { }
internal struct opj_cparameters { }
internal struct opj_image_comptparm { }

// OpenJPEG 2.5 opj_dparameters_t, filled by opj_set_default_decoder_parameters.
[StructLayout(LayoutKind.Sequential, Size = 8252)]
internal struct opj_dparameters { }

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal unsafe struct opj_image
{
	[FieldOffset(16)] internal uint numcomps;
	[FieldOffset(24)] internal opj_image_comp* comps;
}

[StructLayout(LayoutKind.Explicit, Size = 64)]
internal unsafe struct opj_image_comp
{
	[FieldOffset(8)] internal uint w;
	[FieldOffset(12)] internal uint h;
	[FieldOffset(48)] internal int* data;
}

internal enum CODEC_FORMAT
{
	CODEC_J2K = 0,
	CODEC_JP2 = 2
}

internal enum COLOR_SPACE { CLRSPC_UNKNOWN = -1 }

namespace std
{
	internal struct exception_ptr { }
	internal struct _Container_base0 { }
	internal unsafe struct _Container_base12 { internal void* _Myproxy; }
	internal unsafe struct _Iterator_base12 { internal void* _Myproxy; }
	internal struct basic_string { }
	internal struct _Compressed_pair { }
	internal struct _Other_compressed_pair { }
	internal struct _String_val { internal struct _Bxty { } }
	internal struct allocator { }
}

namespace CrtImplementationDetails
{
	internal enum Progress
	{
		Null,
		Started,
		Finished
	}

	internal struct LanguageSupport
	{
		internal gcroot handle;
	}

	internal class ModuleLoadException : Exception
	{
		internal ModuleLoadException(string message) : base(message) { }

		internal ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
	}

	internal class ModuleLoadExceptionHandlerException : ModuleLoadException
	{
		internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
			: base(message, innerException) => NestedException = nestedException;

		internal Exception NestedException { get; }
	}

	internal sealed class ModuleUninitializer
	{
		internal static readonly ModuleUninitializer _ModuleUninitializer = new();

		// The unload handlers run when the process exits.
		internal void AddHandler(EventHandler handler) => AppDomain.CurrentDomain.ProcessExit += handler;
	}

	internal class ThisModule { }
}
