/*
 * Declares native entry points for JPEG-LS encoding and decoding in libcharls.so.2, and for the
 * opj_ codec and the 8, 12 and 16 bit jpeg functions in dcmqnative, each reached through a thin
 * internal wrapper. It also holds small pointer helpers that mimic standard-library string,
 * allocator and container operations. The rest manages module load and unload. Initialize raises
 * domainCount, runs the stages and, on failure, rolls back and throws a ModuleLoadException whose
 * text is the last message stored in a GCHandle. OnDomainUnload runs the exit callbacks and
 * uninitializes after the last domain.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using CrtImplementationDetails;

internal partial class Module1
{
	/// <summary>
	/// Raised from 0 to 1 by the Interlocked.Exchange in OnDomainUnload, so the unload body runs
	/// once until ResetExitHandlerEntered clears the field. FixedAddressValueType keeps each static
	/// field in this group at one address for its whole lifetime, so raw pointers taken to it stay
	/// valid.
	/// </summary>
	[FixedAddressValueType]
	internal static int exitHandlerEntered;
	/// <summary>
	/// Progress marker for native startup; ResetNativeProgress sets it back to Progress.Null.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress nativeProgress;
	/// <summary>
	/// Progress marker for per-process setup, cleared to Progress.Null by ResetProcessProgress.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress processProgress;
	/// <summary>
	/// While this is 0, OnDomainUnload returns at once and runs no exit callbacks;
	/// ResetAppDomainInitialized puts it back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int appDomainInitialized;
	/// <summary>
	/// Per-domain flag that ResetPerDomainInitialized clears to false.
	/// </summary>
	[FixedAddressValueType]
	internal static bool perDomainInitialized;
	/// <summary>
	/// Domain setup progress, cleared to Progress.Null by ResetDomainProgress.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress domainProgress;
	/// <summary>
	/// Vtable setup progress, cleared to Progress.Null by ResetVtableProgress.
	/// </summary>
	[FixedAddressValueType]
	internal static Progress vtableProgress;
	/// <summary>
	/// _initatexit_app_domain sets this equal to __onexitbegin_app_domain, so the list starts out
	/// empty.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitend_app_domain;
	/// <summary>
	/// Holds a GCHandle converted to a raw pointer; null means no handle is stored, and
	/// GetLockHandle then returns null.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* lockHandle;
	/// <summary>
	/// Counts outstanding lock references; AddLockReference zeroes it when it creates a new lock
	/// object, and RemoveLockReference destroys the lock when it falls back to 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int lockCount;
	/// <summary>
	/// Capacity of the app-domain exit list in entries; _initatexit_app_domain sets it to 32 to
	/// match its 256-byte block.
	/// </summary>
	[FixedAddressValueType]
	internal static ulong __exit_list_size_app_domain;
	/// <summary>
	/// Stores the block address after EncodePointer, so it has to pass through DecodePointer before
	/// it can be dereferenced.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* __onexitbegin_app_domain;

	/// <summary>
	/// Reverses EncodePointer from the same process and returns the original address.
	/// </summary>
	[DllImport("KERNEL32.dll")]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public static extern unsafe void* DecodePointer(void* _Ptr);

	/// <summary>
	/// Returns an encoded form of _Ptr. Only DecodePointer turns it back into a usable address.
	/// </summary>
	[DllImport("KERNEL32.dll")]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	public static extern unsafe void* EncodePointer(void* _Ptr);

	/// <summary>
	/// On imports declared with SetLastError = true, the marshaller saves the native error code,
	/// which Marshal.GetLastWin32Error can then read.
	/// </summary>
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern void _invalid_parameter_noinfo_noreturn();

	/// <summary>
	/// Fills the parameter block that Opj_set_default_decode_parameters passes through.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void opj_set_default_decoder_parameters(opj_dparameters* parameters);

	/// <summary>
	/// The handle returned here is released through opj_destroy_decompress, reached via
	/// Opj_destroy_decompress.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe opj_dinfo* opj_create_decompress(CODEC_FORMAT format);

	/// <summary>
	/// Reports the current position of the stream opened by opj_cio_open, as an int.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int cio_tell(opj_cio* cio);

	/// <summary>
	/// Images created here are released through opj_image_destroy.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe opj_image* opj_image_create(int numcmpts, 
		opj_image_comptparm* cmptparms, COLOR_SPACE clrspc);

	/// <summary>
	/// Returns an opj_event_mgr pointer. context is passed along as an untyped pointer.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe opj_event_mgr* opj_set_event_mgr(opj_common_struct* cinfo, 
		opj_event_mgr* e, void* context);

	/// <summary>
	/// Applies the encoding parameters to cinfo for the given image, ahead of opj_encode.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void opj_setup_encoder(opj_cinfo* cinfo, 
		opj_cparameters* parameters, opj_image* image);

	/// <summary>
	/// EntryPoint makes the marshaller look up the export opj1_decode, while managed code calls
	/// this method opj_decode.
	/// </summary>
	[DllImport("dcmqnative", EntryPoint = "opj1_decode"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe opj_image* opj_decode(opj_dinfo* dinfo, opj_cio* cio);

	/// <summary>
	/// Applies the decoding parameters to dinfo.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void opj_setup_decoder(opj_dinfo* dinfo, 
		opj_dparameters* parameters);

	/// <summary>
	/// The int result is passed back unchanged by Opj_encode.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int opj_encode(opj_cinfo* cinfo, opj_cio* cio, 
		opj_image* image, sbyte* index);

	/// <summary>
	/// Closes a stream from opj_cio_open; Opj_cio_close forwards here.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void opj_cio_close(opj_cio* cio);

	/// <summary>
	/// Native release of an exception pointer; DestroyExceptionPtr is the managed entry.
	/// </summary>
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __ExceptionPtrDestroy(void* exceptionPtr);

	/// <summary>
	/// Sized native release. The caller passes the byte count that was requested at allocation.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void delete(void* block, ulong size);

	/// <summary>
	/// Opj_image_destroy forwards to this release for images from opj_image_create or opj_decode.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void opj_image_destroy(opj_image* image);

	/// <summary>
	/// Copies the native exception data from source into destination.
	/// </summary>
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_copy(__std_exception_data* source, 
		__std_exception_data* destination);

	/// <summary>
	/// Releases a compressor handle from opj_create_compress.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void opj_destroy_compress(opj_cinfo* cinfo);

	/// <summary>
	/// Releases a decompressor handle from opj_create_decompress.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void opj_destroy_decompress(opj_dinfo* dinfo);

	/// <summary>
	/// Copies source into destination; CopyExceptionPtr wraps it and returns destination.
	/// </summary>
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __ExceptionPtrCopy(void* destination, void* source);

	/// <summary>
	/// The @ prefix lets the keyword new serve as a method name. This overload takes only a size
	/// and returns native memory, unlike the two-argument overload that returns its given address.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* @new(ulong size);

	/// <summary>
	/// Opj_create_compress forwards the format straight to this import.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe opj_cinfo* opj_create_compress(CODEC_FORMAT format);

	/// <summary>
	/// Opens a stream over buffer. The length is an int, so a buffer's size must fit in int.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe opj_cio* opj_cio_open(opj_common_struct* cinfo, byte* buffer, 
		int length);

	/// <summary>
	/// Sized native release of a byte block, taking the same size as the allocation.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void DeallocateBytes(void* block, ulong size);

	/// <summary>
	/// Releases native exception data that __std_exception_copy filled in.
	/// </summary>
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void __std_exception_destroy(__std_exception_data* data);

	/// <summary>
	/// Bound by the file name libcharls.so.2, so the loader has to find a library with that exact
	/// name. The native result is returned as charls.ApiResult.
	/// </summary>
	[DllImport("libcharls.so.2"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe charls.ApiResult JpegLsDecode(void* destination, ulong destinationLength, 
		void* source, ulong sourceLength, JlsParameters* parameters, sbyte* errorMessage);

	/// <summary>
	/// bytesWritten is an out pointer that receives how many bytes of destination the encoder
	/// filled.
	/// </summary>
	[DllImport("libcharls.so.2"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe charls.ApiResult JpegLsEncode(void* destination, ulong destinationLength, 
		ulong* bytesWritten, void* source, ulong sourceLength, JlsParameters* parameters, sbyte* errorMessage);

	/// <summary>
	/// The jpeg8, jpeg12 and jpeg16 imports mirror one another. Where they pass scanlines, the row
	/// pointer type differs: byte** for 8-bit, short** for 12-bit and ushort** for 16-bit.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int jpeg12_resync_to_restart(jpeg_decompress_struct* dinfo, 
		int desired);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe jpeg_error_mgr* jpeg12_std_error(jpeg_error_mgr* err);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int jpeg12_read_header(jpeg_decompress_struct* dinfo, 
		int require_image);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg12_simple_lossless(jpeg_compress_struct* cinfo, 
		int predictor, int point_transform);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg12_set_defaults(jpeg_compress_struct* cinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg12_start_compress(jpeg_compress_struct* cinfo, 
		int write_all_tables);

	/// <summary>
	/// The create calls take a version and a struct size. The wrappers below always pass fixed
	/// values for both.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg12_CreateDecompress(jpeg_decompress_struct* dinfo, 
		int version, ulong structSize);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg12_destroy_compress(jpeg_compress_struct* cinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int jpeg12_start_decompress(jpeg_decompress_struct* dinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg12_finish_compress(jpeg_compress_struct* cinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg12_set_quality(jpeg_compress_struct* cinfo, 
		int quality, int force_baseline);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg12_CreateCompress(jpeg_compress_struct* cinfo, 
		int version, ulong structSize);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg12_calc_output_dimensions(
		jpeg_decompress_struct* dinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg12_set_colorspace(jpeg_compress_struct* cinfo, 
		J_COLOR_SPACE in_color_space);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg12_simple_progression(jpeg_compress_struct* cinfo);

	/// <summary>
	/// Returns how many rows were read, as a uint, which can be fewer than max_lines.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe uint jpeg12_read_scanlines(jpeg_decompress_struct* dinfo, 
		short** scanlines, uint max_lines);

	/// <summary>
	/// Returns how many rows were accepted; jpeg_write_scanlines_12 passes this count back to its
	/// caller.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint jpeg12_write_scanlines(jpeg_compress_struct* cinfo, 
		short** scanlines, uint num_lines);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg12_destroy_decompress(
		jpeg_decompress_struct* dinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg16_calc_output_dimensions(
		jpeg_decompress_struct* dinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int jpeg16_start_decompress(jpeg_decompress_struct* dinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg16_simple_progression(jpeg_compress_struct* cinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe uint jpeg16_write_scanlines(jpeg_compress_struct* cinfo, 
		ushort** scanlines, uint num_lines);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg16_set_defaults(jpeg_compress_struct* cinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg16_destroy_decompress(
		jpeg_decompress_struct* dinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint jpeg16_read_scanlines(jpeg_decompress_struct* dinfo, 
		ushort** scanlines, uint max_lines);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg16_start_compress(jpeg_compress_struct* cinfo, 
		int write_all_tables);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg16_finish_compress(jpeg_compress_struct* cinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg16_set_quality(jpeg_compress_struct* cinfo, 
		int quality, int force_baseline);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg16_set_colorspace(jpeg_compress_struct* cinfo, 
		J_COLOR_SPACE in_color_space);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg16_destroy_compress(jpeg_compress_struct* cinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe jpeg_error_mgr* jpeg16_std_error(jpeg_error_mgr* err);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg16_CreateDecompress(jpeg_decompress_struct* dinfo, 
		int version, ulong structSize);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe int jpeg16_read_header(jpeg_decompress_struct* dinfo, 
		int require_image);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg16_simple_lossless(jpeg_compress_struct* cinfo, 
		int predictor, int point_transform);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg16_CreateCompress(jpeg_compress_struct* cinfo, 
		int version, ulong structSize);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int jpeg16_resync_to_restart(jpeg_decompress_struct* dinfo, 
		int desired);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe jpeg_error_mgr* jpeg8_std_error(jpeg_error_mgr* err);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg8_CreateDecompress(jpeg_decompress_struct* dinfo, 
		int version, ulong structSize);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_calc_output_dimensions(
		jpeg_decompress_struct* dinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_destroy_decompress(jpeg_decompress_struct* dinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int jpeg8_read_header(jpeg_decompress_struct* dinfo, 
		int require_image);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int jpeg8_start_decompress(jpeg_decompress_struct* dinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg8_set_defaults(jpeg_compress_struct* cinfo);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe void jpeg8_set_quality(jpeg_compress_struct* cinfo, 
		int quality, int force_baseline);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe uint jpeg8_write_scanlines(jpeg_compress_struct* cinfo, 
		byte** scanlines, uint num_lines);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_start_compress(jpeg_compress_struct* cinfo, 
		int write_all_tables);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_finish_compress(jpeg_compress_struct* cinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_CreateCompress(jpeg_compress_struct* cinfo, 
		int version, ulong structSize);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_destroy_compress(jpeg_compress_struct* cinfo);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe uint jpeg8_read_scanlines(jpeg_decompress_struct* dinfo, 
		byte** scanlines, uint max_lines);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_set_colorspace(jpeg_compress_struct* cinfo, 
		J_COLOR_SPACE in_color_space);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_simple_lossless(jpeg_compress_struct* cinfo, 
		int predictor, int point_transform);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int jpeg8_resync_to_restart(jpeg_decompress_struct* dinfo, 
		int desired);

	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void jpeg8_simple_progression(jpeg_compress_struct* cinfo);

	/// <summary>
	/// A cdecl import declared with SetLastError that takes the exception pointers structure and
	/// returns an int.
	/// </summary>
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern void terminate();

	/// <summary>
	/// Returns a pointer-sized identifier from dcmqnative.
	/// </summary>
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void* _getFiberPtrId();

	/// <summary>
	/// NativeExitCallback calls this only while nativeInitializedByModuleConstructor is set.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void _cexit();

	/// <summary>
	/// This Sleep is imported from dcmqnative with the cdecl convention, not from KERNEL32.
	/// </summary>
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint milliseconds);

	[DllImport("dcmqnative", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void abort();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dcmqnative"), MethodImpl(MethodImplOptions.PreserveSig)]
	internal static extern void __security_init_cookie();

	/// <summary>
	/// Placement form: returns _Where unchanged and allocates nothing, so the storage belongs to
	/// the caller and _Size is not read.
	/// </summary>
	internal static unsafe void* @new(ulong _Size, void* _Where)
	{
		return _Where;
	}

	/// <summary>
	/// Forwards to the native exception-pointer release.
	/// </summary>
	internal static unsafe void DestroyExceptionPtr(std.exception_ptr* exceptionPtr)
	{
		__ExceptionPtrDestroy(exceptionPtr);
	}

	/// <summary>
	/// Returns destination so that calls can be chained, like a copy constructor.
	/// </summary>
	[SpecialName]
	internal static unsafe std.exception_ptr* CopyExceptionPtr(std.exception_ptr* destination, std.exception_ptr* source)
	{
		__ExceptionPtrCopy(destination, source);
		return destination;
	}

	/// <summary>
	/// Returns 2^63 - 1, the same bound that GetMaxSize gives.
	/// </summary>
	internal static long MaxLongValue()
	{
		return long.MaxValue;
	}

	/// <summary>
	/// Copies exactly one sbyte and writes no terminator.
	/// </summary>
	internal static unsafe void AssignChar(sbyte* destination, sbyte* source)
	{
		*destination = *source;
	}

	/// <summary>
	/// The body is empty, so this type needs no teardown.
	/// </summary>
	internal static unsafe void DestructContainerBase(std._Container_base0* container)
	{
	}

	/// <summary>
	/// Writes 8 zero bytes at the start of container and does not read other, so the new object
	/// holds no link to other's state.
	/// </summary>
	[SpecialName]
	internal static unsafe std._Container_base12* ConstructContainerBase(std._Container_base12* container, 
		std._Container_base12* other)
	{
		*(long*)container = 0L;
		return container;
	}

	/// <summary>
	/// Copies the first 8 bytes of container into iterator; when container is null the iterator
	/// keeps its old value.
	/// </summary>
	internal static unsafe void AdoptContainer(std._Iterator_base12* iterator, std._Container_base12* container)
	{
		if (container != null)
			*(long*)iterator = *(long*)container;
	}

	/// <summary>
	/// Returns count unchanged.
	/// </summary>
	internal static ulong GetCount(ulong count)
	{
		return count;
	}

	internal static unsafe void* AllocateBytes(ulong size)
	{
		return @new(size);
	}

	/// <summary>
	/// The Opj_ methods from here on only forward their arguments to the matching import and add no
	/// checks. Null handles and failure results pass through unchanged.
	/// </summary>
	internal static unsafe opj_cinfo* Opj_create_compress(CODEC_FORMAT format)
	{
		return opj_create_compress(format);
	}

	internal static unsafe opj_event_mgr* Opj_set_event_mgr(opj_common_struct* cinfo, 
		opj_event_mgr* e, void* context)
	{
		return opj_set_event_mgr(cinfo, e, context);
	}

	internal static unsafe opj_image* Opj_image_create(int numcmpts, 
		opj_image_comptparm* cmptparms, COLOR_SPACE clrspc)
	{
		return opj_image_create(numcmpts, cmptparms, clrspc);
	}

	internal static unsafe void Opj_setup_encoder(opj_cinfo* cinfo, 
		opj_cparameters* parameters, opj_image* image)
	{
		opj_setup_encoder(cinfo, parameters, image);
	}

	/// <summary>
	/// The length parameter is an int, matching the import, so callers must keep buffer sizes at or
	/// below int.MaxValue.
	/// </summary>
	internal static unsafe opj_cio* Opj_cio_open(opj_common_struct* cinfo, byte* buffer, 
		int length)
	{
		return opj_cio_open(cinfo, buffer, length);
	}

	/// <summary>
	/// Returns the native int result as is, so the caller has to test it.
	/// </summary>
	internal static unsafe int Opj_encode(opj_cinfo* cinfo, opj_cio* cio, 
		opj_image* image, sbyte* index)
	{
		return opj_encode(cinfo, cio, image, index);
	}

	internal static unsafe void Opj_cio_close(opj_cio* cio)
	{
		opj_cio_close(cio);
	}

	internal static unsafe void Opj_image_destroy(opj_image* image)
	{
		opj_image_destroy(image);
	}

	internal static unsafe void Opj_destroy_compress(opj_cinfo* cinfo)
	{
		opj_destroy_compress(cinfo);
	}

	internal static unsafe int Cio_tell(opj_cio* cio)
	{
		return cio_tell(cio);
	}

	internal static unsafe opj_dinfo* Opj_create_decompress(CODEC_FORMAT format)
	{
		return opj_create_decompress(format);
	}

	internal static unsafe void Opj_setup_decoder(opj_dinfo* dinfo, 
		opj_dparameters* parameters)
	{
		opj_setup_decoder(dinfo, parameters);
	}

	/// <summary>
	/// Reaches native code through the opj1_decode export named on the import.
	/// </summary>
	internal static unsafe opj_image* Opj_decode(opj_dinfo* dinfo, opj_cio* cio)
	{
		return opj_decode(dinfo, cio);
	}

	internal static unsafe void Opj_destroy_decompress(opj_dinfo* dinfo)
	{
		opj_destroy_decompress(dinfo);
	}

	/// <summary>
	/// The wrapper is named with "decode", but it forwards to the import named with "decoder".
	/// </summary>
	internal static unsafe void Opj_set_default_decode_parameters(opj_dparameters* parameters)
	{
		opj_set_default_decoder_parameters(parameters);
	}

	/// <summary>
	/// This and the other Destruct and Clear methods with empty bodies release nothing.
	/// </summary>
	internal static unsafe void DestructPair(std._Compressed_pair* pair)
	{
	}

	internal static unsafe void DestructOtherPair(std._Other_compressed_pair* pair)
	{
	}

	internal static unsafe void DestructString(std._String_val* value)
	{
	}

	internal static unsafe void DestructBuffer(std._String_val._Bxty* buffer)
	{
	}

	/// <summary>
	/// Returns allocator unchanged without reading other.
	/// </summary>
	internal static unsafe std.allocator* CopyAllocator(std.allocator* allocator, std.allocator* other)
	{
		return allocator;
	}

	internal static unsafe std._String_val* GetPairString(std._Compressed_pair* pair)
	{
		// These accessors all return pair's own address, so both the string and the allocator are
		// addressed at offset zero of the pair.
		return (std._String_val*)pair;
	}

	internal static unsafe std._String_val* GetPairStringConst(std._Compressed_pair* pair)
	{
		return (std._String_val*)pair;
	}

	internal static unsafe std.allocator* GetPairAllocator(std._Compressed_pair* pair)
	{
		return (std.allocator*)pair;
	}

	internal static unsafe std.allocator* GetPairAllocatorConst(std._Compressed_pair* pair)
	{
		return (std.allocator*)pair;
	}

	internal static unsafe void ClearPair(std._Compressed_pair* pair)
	{
	}

	internal static unsafe ulong GetMaxSize(std.basic_string* value)
	{
		// This is 2^63 - 1. It is below the ulong.MaxValue returned by GetAllocatorMaxSize, so
		// taking the minimum of the two yields this value.
		return long.MaxValue;
	}

	/// <summary>
	/// For example, *left = 3 and *right = 7 fail the test, so the address of right is returned.
	/// </summary>
	internal static unsafe ulong* MaxOf(ulong* left, ulong* right)
	{
		// On a tie this returns left. It returns one of the argument pointers, so the result aliases
		// the caller's storage.
		return *left >= *right ? left : right;
	}

	internal static unsafe sbyte* AllocateChars(std.allocator* allocator, ulong count)
	{
		void* ptr;
		// Requests of 4096 bytes or more go through AllocateLargeBlock, and 1 to 4095 bytes go
		// through @new. A zero request returns null without allocating, so null here does not mean
		// the allocation failed.
		if (count >= 4096UL)
			ptr = AllocateLargeBlock(count);
		else if (count != 0UL)
			ptr = @new(count);
		else
			ptr = null;
		// The cast changes only the pointer type; nothing here writes to the returned bytes.
		return (sbyte*)ptr;
	}

	/// <summary>
	/// The Other pair accessors cast the pair address to both types, the same as the
	/// _Compressed_pair accessors above.
	/// </summary>
	internal static unsafe std._String_val* GetOtherPairString(std._Other_compressed_pair* pair)
	{
		return (std._String_val*)pair;
	}

	internal static unsafe std._String_val* GetOtherPairStringConst(std._Other_compressed_pair* pair)
	{
		return (std._String_val*)pair;
	}

	internal static unsafe std.allocator* GetOtherPairAllocator(std._Other_compressed_pair* pair)
	{
		return (std.allocator*)pair;
	}

	internal static unsafe std.allocator* GetOtherPairAllocatorConst(std._Other_compressed_pair* pair)
	{
		return (std.allocator*)pair;
	}

	/// <summary>
	/// This is 2^64 - 1. MinOf against GetMaxSize picks the smaller value, 2^63 - 1.
	/// </summary>
	internal static unsafe ulong GetAllocatorMaxSize(std.allocator* allocator)
	{
		return ulong.MaxValue;
	}

	/// <summary>
	/// For example, *left = 9 and *right = 4 give the address of right.
	/// </summary>
	internal static unsafe ulong* MinOf(ulong* left, ulong* right)
	{
		// On a tie this returns left, the same as MaxOf.
		return *right >= *left ? left : right;
	}

	/// <summary>
	/// Identity conversion: the pointer comes back as is.
	/// </summary>
	internal static unsafe sbyte* Unfancy(sbyte* pointer)
	{
		return pointer;
	}

	/// <summary>
	/// Returns its argument unchanged.
	/// </summary>
	internal static unsafe sbyte** AddressOf(sbyte** pointer)
	{
		return pointer;
	}

	/// <summary>
	/// Empty body, so no pointer cleanup happens.
	/// </summary>
	internal static unsafe void DestroyPointer(std.allocator* allocator, sbyte** pointer)
	{
	}

	/// <summary>
	/// Copies the 8-byte pointer value from value into pointer.
	/// </summary>
	internal static unsafe void ConstructPointer(std.allocator* allocator, sbyte** pointer, sbyte** value)
	{
		*(long*)pointer = *(long*)value;
	}

	internal static unsafe void* AllocateAligned(ulong size)
	{
		// This uses the same thresholds as AllocateChars: 4096 or more through AllocateLargeBlock,
		// 1 to 4095 through @new, and zero gives null.
		if (size >= 4096UL)
			return AllocateLargeBlock(size);
		return size != 0UL ? @new(size) : null;
	}

	/// <summary>
	/// Returns buffer unchanged; GetBuffer, ForwardAllocator and ForwardPointer are identity
	/// functions.
	/// </summary>
	internal static unsafe std._String_val._Bxty* GetBuffer(std._String_val._Bxty* buffer)
	{
		return buffer;
	}

	internal static unsafe std.allocator* ForwardAllocator(std.allocator* allocator)
	{
		return allocator;
	}

	internal static unsafe sbyte** ForwardPointer(sbyte** pointer)
	{
		return pointer;
	}

	/// <summary>
	/// Passes every argument on unchanged and returns the charls.ApiResult as it came back.
	/// </summary>
	internal static unsafe charls.ApiResult JpegLSEncode(void* destination, ulong destinationLength, 
		ulong* bytesWritten, void* source, ulong sourceLength, JlsParameters* parameters, 
		sbyte* errorMessage)
	{
		return JpegLsEncode(destination, destinationLength, bytesWritten, 
			source, sourceLength, 
			parameters, errorMessage);
	}

	/// <summary>
	/// The unchecked cast widens the int. A negative length wraps around, so -1 becomes
	/// 18446744073709551615, and callers must pass a value of zero or more.
	/// </summary>
	internal static unsafe charls.ApiResult JpegLSDecode(void* destination, int destinationLength, 
		void* source, ulong sourceLength, JlsParameters* parameters, 
		sbyte* errorMessage)
	{
		return JpegLsDecode(destination, (ulong)destinationLength, source, 
			sourceLength,
			parameters, errorMessage);
	}

	/// <summary>
	/// The _12 wrappers forward to the jpeg12 imports unchanged, except that create_compress and
	/// create_decompress supply fixed version and size values.
	/// </summary>
	internal static unsafe jpeg_error_mgr* jpeg_std_error_12(jpeg_error_mgr* err)
	{
		return jpeg12_std_error(err);
	}

	/// <summary>
	/// The 8, 12 and 16 bit create_compress wrappers all pass 62 and 512. The create_decompress
	/// wrappers pass 62 and 624.
	/// </summary>
	internal static unsafe void jpeg_create_compress_12(jpeg_compress_struct* cinfo)
	{
		jpeg12_CreateCompress(cinfo, 62, 512UL);
	}

	internal static unsafe void jpeg_set_defaults_12(jpeg_compress_struct* cinfo)
	{
		jpeg12_set_defaults(cinfo);
	}

	/// <summary>
	/// Takes force_baseline as an int; the 16-bit wrapper takes a bool instead.
	/// </summary>
	internal static unsafe void jpeg_set_quality_12(jpeg_compress_struct* cinfo, int quality, 
		int force_baseline)
	{
		jpeg12_set_quality(cinfo, quality, force_baseline);
	}

	internal static unsafe void jpeg_simple_progression_12(jpeg_compress_struct* cinfo)
	{
		jpeg12_simple_progression(cinfo);
	}

	internal static unsafe void jpeg_simple_lossless_12(jpeg_compress_struct* cinfo, 
		int predictor, int point_transform)
	{
		jpeg12_simple_lossless(cinfo, predictor, point_transform);
	}

	internal static unsafe void jpeg_set_colorspace_12(jpeg_compress_struct* cinfo, 
		J_COLOR_SPACE in_color_space)
	{
		jpeg12_set_colorspace(cinfo, in_color_space);
	}

	internal static unsafe void jpeg_start_compress_12(jpeg_compress_struct* cinfo, int write_all_tables)
	{
		jpeg12_start_compress(cinfo, write_all_tables);
	}

	/// <summary>
	/// Returns the count of rows written. The 8 and 16 bit write wrappers discard it.
	/// </summary>
	internal static unsafe uint jpeg_write_scanlines_12(jpeg_compress_struct* cinfo, 
		short** scanlines, uint num_lines)
	{
		return jpeg12_write_scanlines(cinfo, scanlines, num_lines);
	}

	internal static unsafe void jpeg_finish_compress_12(jpeg_compress_struct* cinfo)
	{
		jpeg12_finish_compress(cinfo);
	}

	internal static unsafe void jpeg_destroy_compress_12(jpeg_compress_struct* cinfo)
	{
		jpeg12_destroy_compress(cinfo);
	}

	internal static unsafe void jpeg_create_decompress_12(jpeg_decompress_struct* dinfo)
	{
		jpeg12_CreateDecompress(dinfo, 62, 624UL);
	}

	internal static unsafe int jpeg_read_header_12(jpeg_decompress_struct* dinfo, 
		int require_image)
	{
		return jpeg12_read_header(dinfo, require_image);
	}

	internal static unsafe void jpeg_calc_output_dimensions_12(jpeg_decompress_struct* dinfo)
	{
		jpeg12_calc_output_dimensions(dinfo);
	}

	internal static unsafe int jpeg_start_decompress_12(jpeg_decompress_struct* dinfo)
	{
		return jpeg12_start_decompress(dinfo);
	}

	/// <summary>
	/// Returns the native row count, which can be lower than max_lines.
	/// </summary>
	internal static unsafe uint jpeg_read_scanlines_12(jpeg_decompress_struct* dinfo, 
		short** scanlines, uint max_lines)
	{
		return jpeg12_read_scanlines(dinfo, scanlines, max_lines);
	}

	internal static unsafe void jpeg_destroy_decompress_12(jpeg_decompress_struct* dinfo)
	{
		jpeg12_destroy_decompress(dinfo);
	}

	internal static unsafe int jpeg_resync_to_restart_12(jpeg_decompress_struct* dinfo, 
		int desired)
	{
		return jpeg12_resync_to_restart(dinfo, desired);
	}

	/// <summary>
	/// The _16 wrappers mirror the _12 set but use ushort rows. A few of them change a parameter
	/// type.
	/// </summary>
	internal static unsafe jpeg_error_mgr* jpeg_std_error_16(jpeg_error_mgr* err)
	{
		return jpeg16_std_error(err);
	}

	internal static unsafe void jpeg_create_compress_16(jpeg_compress_struct* cinfo)
	{
		jpeg16_CreateCompress(cinfo, 62, 512UL);
	}

	internal static unsafe void jpeg_set_defaults_16(jpeg_compress_struct* cinfo)
	{
		jpeg16_set_defaults(cinfo);
	}

	/// <summary>
	/// force_baseline arrives as a one-byte bool and is turned into 1 or 0 for the int parameter.
	/// </summary>
	internal static unsafe void jpeg_set_quality_16(jpeg_compress_struct* cinfo, int quality, 
		[MarshalAs(UnmanagedType.U1)] bool force_baseline)
	{
		jpeg16_set_quality(cinfo, quality, (force_baseline ? 1 : 0));
	}

	internal static unsafe void jpeg_simple_progression_16(jpeg_compress_struct* cinfo)
	{
		jpeg16_simple_progression(cinfo);
	}

	internal static unsafe void jpeg_simple_lossless_16(jpeg_compress_struct* cinfo, 
		int predictor, int point_transform)
	{
		jpeg16_simple_lossless(cinfo, predictor, point_transform);
	}

	internal static unsafe void jpeg_set_colorspace_16(jpeg_compress_struct* cinfo, 
		J_COLOR_SPACE in_color_space)
	{
		jpeg16_set_colorspace(cinfo, in_color_space);
	}

	/// <summary>
	/// write_all_tables is turned from a bool into 1 or 0 before the call.
	/// </summary>
	internal static unsafe void jpeg_start_compress_16(jpeg_compress_struct* cinfo, 
		[MarshalAs(UnmanagedType.U1)] bool write_all_tables)
	{
		jpeg16_start_compress(cinfo, (write_all_tables ? 1 : 0));
	}

	/// <summary>
	/// Returns void, so the caller cannot see how many rows the native call accepted.
	/// </summary>
	internal static unsafe void jpeg_write_scanlines_16(jpeg_compress_struct* cinfo, 
		ushort** scanlines, uint num_lines)
	{
		jpeg16_write_scanlines(cinfo, scanlines, num_lines);
	}

	internal static unsafe void jpeg_finish_compress_16(jpeg_compress_struct* cinfo)
	{
		jpeg16_finish_compress(cinfo);
	}

	internal static unsafe void jpeg_destroy_compress_16(jpeg_compress_struct* cinfo)
	{
		jpeg16_destroy_compress(cinfo);
	}

	internal static unsafe void jpeg_create_decompress_16(jpeg_decompress_struct* dinfo)
	{
		jpeg16_CreateDecompress(dinfo, 62, 624UL);
	}

	internal static unsafe int jpeg_read_header_16(jpeg_decompress_struct* dinfo, 
		int require_image)
	{
		return jpeg16_read_header(dinfo, require_image);
	}

	internal static unsafe void jpeg_calc_output_dimensions_16(jpeg_decompress_struct* dinfo)
	{
		jpeg16_calc_output_dimensions(dinfo);
	}

	internal static unsafe int jpeg_start_decompress_16(jpeg_decompress_struct* dinfo)
	{
		return jpeg16_start_decompress(dinfo);
	}

	internal static unsafe uint jpeg_read_scanlines_16(jpeg_decompress_struct* dinfo, 
		ushort** scanlines, uint max_lines)
	{
		return jpeg16_read_scanlines(dinfo, scanlines, max_lines);
	}

	internal static unsafe void jpeg_destroy_decompress_16(jpeg_decompress_struct* dinfo)
	{
		jpeg16_destroy_decompress(dinfo);
	}

	internal static unsafe int jpeg_resync_to_restart_16(jpeg_decompress_struct* dinfo, 
		int desired)
	{
		return jpeg16_resync_to_restart(dinfo, desired);
	}

	/// <summary>
	/// The _8 wrappers use byte rows and int flags, and they forward without any conversion.
	/// </summary>
	internal static unsafe jpeg_error_mgr* jpeg_std_error_8(jpeg_error_mgr* err)
	{
		return jpeg8_std_error(err);
	}

	internal static unsafe void jpeg_create_compress_8(jpeg_compress_struct* cinfo)
	{
		jpeg8_CreateCompress(cinfo, 62, 512UL);
	}

	internal static unsafe void jpeg_set_defaults_8(jpeg_compress_struct* cinfo)
	{
		jpeg8_set_defaults(cinfo);
	}

	internal static unsafe void jpeg_set_quality_8(jpeg_compress_struct* cinfo, int quality, 
		int force_baseline)
	{
		jpeg8_set_quality(cinfo, quality, force_baseline);
	}

	internal static unsafe void jpeg_simple_progression_8(jpeg_compress_struct* cinfo)
	{
		jpeg8_simple_progression(cinfo);
	}

	internal static unsafe void jpeg_simple_lossless_8(jpeg_compress_struct* cinfo, 
		int predictor, int point_transform)
	{
		jpeg8_simple_lossless(cinfo, predictor, point_transform);
	}

	internal static unsafe void jpeg_set_colorspace_8(jpeg_compress_struct* cinfo, 
		J_COLOR_SPACE in_color_space)
	{
		jpeg8_set_colorspace(cinfo, in_color_space);
	}

	internal static unsafe void jpeg_start_compress_8(jpeg_compress_struct* cinfo, 
		int write_all_tables)
	{
		jpeg8_start_compress(cinfo, write_all_tables);
	}

	/// <summary>
	/// Discards the native row count, the same as the 16-bit wrapper.
	/// </summary>
	internal static unsafe void jpeg_write_scanlines_8(jpeg_compress_struct* cinfo, 
		byte** scanlines, uint num_lines)
	{
		jpeg8_write_scanlines(cinfo, scanlines, num_lines);
	}

	internal static unsafe void jpeg_finish_compress_8(jpeg_compress_struct* cinfo)
	{
		jpeg8_finish_compress(cinfo);
	}

	internal static unsafe void jpeg_destroy_compress_8(jpeg_compress_struct* cinfo)
	{
		jpeg8_destroy_compress(cinfo);
	}

	internal static unsafe void jpeg_create_decompress_8(jpeg_decompress_struct* dinfo)
	{
		jpeg8_CreateDecompress(dinfo, 62, 624UL);
	}

	internal static unsafe int jpeg_read_header_8(jpeg_decompress_struct* dinfo, 
		int require_image)
	{
		return jpeg8_read_header(dinfo, require_image);
	}

	internal static unsafe void jpeg_calc_output_dimensions_8(jpeg_decompress_struct* dinfo)
	{
		jpeg8_calc_output_dimensions(dinfo);
	}

	internal static unsafe int jpeg_start_decompress_8(jpeg_decompress_struct* dinfo)
	{
		return jpeg8_start_decompress(dinfo);
	}

	internal static unsafe uint jpeg_read_scanlines_8(jpeg_decompress_struct* dinfo, 
		byte** scanlines, uint max_lines)
	{
		return jpeg8_read_scanlines(dinfo, scanlines, max_lines);
	}

	internal static unsafe void jpeg_destroy_decompress_8(jpeg_decompress_struct* dinfo)
	{
		jpeg8_destroy_decompress(dinfo);
	}

	internal static unsafe int jpeg_resync_to_restart_8(jpeg_decompress_struct* dinfo, 
		int desired)
	{
		return jpeg8_resync_to_restart(dinfo, desired);
	}

	/// <summary>
	/// The explicit (ulong) argument cannot convert back to int, so the call binds to the overload
	/// that takes a ulong count.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static unsafe void __ehvec_dtor(void* ptr, ulong size, int count, 
		delegate*<void*, void> destructor)
	{
		__ehvec_dtor(ptr, size, (ulong)count, destructor);
	}

	/// <summary>
	/// Always throws. nestedException is null when CleanupOnFailure caught an object that is not an
	/// Exception.
	/// </summary>
	internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
	{
		throw new ModuleLoadExceptionHandlerException(
			"A nested exception occurred after the primary exception that caused the " +
			"C++ module to fail to load.\n", innerException, nestedException);
	}

	/// <summary>
	/// Always throws, and carries no inner exception.
	/// </summary>
	internal static void ThrowModuleLoadException(string errorMessage)
	{
		throw new ModuleLoadException(errorMessage);
	}

	internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
	{
		throw new ModuleLoadException(errorMessage, innerException);
	}

	/// <summary>
	/// Registers handler with ModuleUninitializer; RegisterUninitializer passes OnDomainUnload.
	/// </summary>
	internal static void RegisterModuleUninitializer(EventHandler handler)
	{
		ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
	}

	/// <summary>
	/// A strict comparison: a reason of 0 or 1 gives false, and 2 or higher gives true.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool __scrt_is_safe_for_managed_code()
	{
		return __scrt_native_dllmain_reason > 1U;
	}

	[SecuritySafeCritical]
	internal static unsafe int KeepAliveCallback(void* cookie)
	{
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[SecuritySafeCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsNativeInitializationNeeded()
	{
		// && binds tighter than ||. The result is true when HasPerProcessInitializers() holds and
		// perProcessInitialized is clear, or when HasNativeInitializers() holds, nativeInitialized is
		// clear and native startup is still uninitialized.
		return HasPerProcessInitializers() && !perProcessInitialized ||
			HasNativeInitializers() && !nativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
	}

	/// <summary>
	/// Reports defaultDomainInitialized alone. The progress fields and the other flags play no
	/// part.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInitialized()
	{
		return defaultDomainInitialized;
	}

	/// <summary>
	/// Each Reset method puts one field back to its starting value, and none of them takes the
	/// lock.
	/// </summary>
	internal static void ResetAppDomainInitialized()
	{
		appDomainInitialized = 0;
	}

	internal static void ResetExitHandlerEntered()
	{
		exitHandlerEntered = 0;
	}

	internal static void ResetPerDomainInitialized()
	{
		perDomainInitialized = false;
	}

	internal static void ResetDomainProgress()
	{
		domainProgress = Progress.Null;
	}

	internal static void ResetNativeProgress()
	{
		nativeProgress = Progress.Null;
	}

	internal static void ResetVtableProgress()
	{
		vtableProgress = Progress.Null;
	}

	internal static void ResetProcessProgress()
	{
		processProgress = Progress.Null;
	}

	[SecuritySafeCritical]
	internal static unsafe void InitializeDefaultDomain(LanguageSupport* handleCookie)
	{
		// The message is set before EnterDefaultDomain runs, so a failure inside it reports this
		// stage.
		SetHandleString((gcroot*)handleCookie, 
			"The C++ module failed to load while attempting to initialize the " +
			"default appdomain.\n");
		EnterDefaultDomain();
	}

	/// <summary>
	/// The message is stored before registration, so a failure while adding the handler reports
	/// this stage instead of an earlier one.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe void RegisterUninitializer(LanguageSupport* handleCookie)
	{
		SetHandleString((gcroot*)handleCookie, "The C++ module failed to load during registration for the " +
			"unload events.\n");
		RegisterModuleUninitializer(OnDomainUnload);
	}

	/// <summary>
	/// Runs the app-level exit callbacks. OnDomainUnload and CleanupOnFailure call it after
	/// decrementing domainCount.
	/// </summary>
	[SecurityCritical]
	internal static void RunAppExitCallbacks()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// Returns 0 in every case and does not read cookie.
	/// </summary>
	[SecurityCritical]
	internal static unsafe int NativeExitCallback(void* cookie)
	{
		_exit_callback();
		// Clearing perProcessInitialized and nativeInitialized and resetting the startup state
		// re-arms the conditions that IsNativeInitializationNeeded tests.
		perProcessInitialized = false;
		if (nativeInitializedByModuleConstructor)
		{
			// _cexit runs only while nativeInitializedByModuleConstructor is set. It is cleared
			// afterwards, so a repeated callback does not run it a second time.
			_cexit();
			__scrt_current_native_startup_state = 
				__scrt_native_startup_state.uninitialized;
			nativeInitializedByModuleConstructor = false;
		}
		// Cleared whether or not the module-constructor branch ran.
		nativeInitialized = false;
		return 0;
	}

	[PrePrepareMethod]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static void OnDomainUnload(object sender, EventArgs e)
	{
		// For example, a second call finds exitHandlerEntered already 1, gets 1 back from Exchange
		// and returns without running callbacks.
		if (appDomainInitialized == 0 || Interlocked.Exchange(ref exitHandlerEntered, 1) != 0)
			return;
		// The decrement happens before the callbacks run. UninitializeDefaultDomain runs only for
		// the caller whose decrement brought domainCount to exactly zero, and it is skipped if the
		// callbacks throw.
		bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
		RunAppExitCallbacks();
		if (!lastDomain)
			return;
		UninitializeDefaultDomain();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal static unsafe void CleanupOnFailure(LanguageSupport* handleCookie, Exception innerException)
	{
		try
		{
			// This uses the same order as OnDomainUnload. It is reached only when Initialize
			// failed after raising domainCount.
			bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
			RunAppExitCallbacks();
			if (!lastDomain)
				return;
			UninitializeDefaultDomain();
		}
		catch (Exception ex)
		{
			// A cleanup failure is wrapped with the original error, so both reach the caller and
			// the throw in Initialize is not reached.
			ThrowNestedModuleLoadException(innerException, ex);
		}
		catch
		{
			ThrowNestedModuleLoadException(innerException, null);
		}
	}

	/// <summary>
	/// Must run before any SetHandleString or GetHandleString call on the same cookie, because
	/// those calls read the handle that AllocHandle stores.
	/// </summary>
	[SecurityCritical]
	internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* languageSupport)
	{
		AllocHandle((gcroot*)languageSupport);
		return languageSupport;
	}

	/// <summary>
	/// Frees the handle; the cookie must not be used for handle strings after this.
	/// </summary>
	[SecurityCritical]
	internal static unsafe void DestroyLanguageSupport(LanguageSupport* languageSupport)
	{
		FreeHandle((gcroot*)languageSupport);
	}

	[DebuggerStepThrough]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	internal static unsafe void Initialize(LanguageSupport* handleCookie)
	{
		bool domainCounted = false;
		// Prepares the constrained region ahead of time so the runtime can compile the catch and
		// finally paths before the try body runs.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			// A general message comes first. InitializeDefaultDomain and RegisterUninitializer
			// overwrite it later, so the text names the last stage that began.
			SetHandleString((gcroot*)handleCookie, "The C++ module failed to load.\n");
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				// The increment and domainCounted are set inside the finally block of a constrained
				// region, so a thread abort cannot fall between them. domainCounted is therefore true
				// exactly when domainCount was raised, and the decrement in CleanupOnFailure pairs
				// with it.
				Interlocked.Increment(ref domainCount);
				domainCounted = true;
			}
			// Any exception from the stages lands in the catch blocks below.
			InitializeStages(handleCookie);
		}
		catch (Exception ex)
		{
			// Cleanup runs only if domainCount was raised, since decrementing without a matching
			// increment would unbalance the count. The thrown exception carries the handle string,
			// which names the last stage that set a message.
			if (domainCounted)
				CleanupOnFailure(handleCookie, ex);
			// Runs only if CleanupOnFailure returned normally. The message read here is the one
			// the failing stage left in the handle.
			ThrowModuleLoadException(GetHandleString((gcroot*)handleCookie), ex);
		}
		catch
		{
			if (domainCounted)
				CleanupOnFailure(handleCookie, null);
			ThrowModuleLoadException(GetHandleString((gcroot*)handleCookie), null);
		}
	}

	[SecuritySafeCritical]
	internal static unsafe string GetHandleString(gcroot* handleCookie)
	{
		// Casts the handle's target to string; a handle whose target is null yields null.
		return (string)GCHandle.FromIntPtr((IntPtr)handleCookie->handle).Target;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe gcroot* SetHandleString(gcroot* handleCookie, string value)
	{
		// GCHandle is a struct copy, but setting Target writes to the shared handle entry, so
		// every copy sees the new string.
		GCHandle handle = GCHandle.FromIntPtr((IntPtr)handleCookie->handle);
		handle.Target = value;
		return handleCookie;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void FreeHandle(gcroot* handleCookie)
	{
		// Free invalidates the handle, and clearing the field stops it from being reused. A second
		// call would pass a zero pointer to FromIntPtr, which throws.
		GCHandle.FromIntPtr((IntPtr)handleCookie->handle).Free();
		handleCookie->handle = null;
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static unsafe gcroot* AllocHandle(gcroot* handleCookie)
	{
		// Allocates a handle whose target is null, then stores its IntPtr as a raw pointer in the
		// cookie.
		handleCookie->handle = GCHandle.ToIntPtr(GCHandle.Alloc(null)).ToPointer();
		return handleCookie;
	}

	/// <summary>
	/// Returns the GCHandle boxed as ValueType, or null when no handle pointer is stored.
	/// </summary>
	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe ValueType GetLockHandle()
	{
		if (lockHandle == null)
			return null;
		return GCHandle.FromIntPtr((IntPtr)lockHandle);
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe void SetLockObject(object value)
	{
		// lockHandle is cleared before StoreLockObject runs, so it no longer points at the
		// previous handle.
		lockHandle = null;
		StoreLockObject(value);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	[SecurityCritical]
	internal static bool IsLockInitialized()
	{
		// Depends only on GetLockObject returning a non-null object.
		return GetLockObject() != null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void AddLockReference()
	{
		// For example, the first call creates the object and moves lockCount from 0 to 1, and a
		// second call moves it to 2. Two RemoveLockReference calls then bring it back to 0.
		if (!IsLockInitialized())
		{
			SetLockObject(new object());
			lockCount = 0;
		}
		lockCount++;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void RemoveLockReference()
	{
		// Each call must pair with an earlier AddLockReference. DestroyLockObject runs only when the
		// count returns to exactly zero.
		lockCount--;
		if (lockCount != 0)
			return;
		DestroyLockObject();
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void EnterLock()
	{
		// Monitor.Enter throws ArgumentNullException on a null object, so callers that cannot be
		// sure the lock exists use TryEnterLock.
		System.Threading.Monitor.Enter(GetLockObject());
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ExitLock()
	{
		// The thread must hold the monitor; otherwise Monitor.Exit throws
		// SynchronizationLockException.
		System.Threading.Monitor.Exit(GetLockObject());
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterLock()
	{
		// Returns true only after EnterLock succeeded, and a true result has to be paired with
		// TryExitLock.
		bool entered = false;
		if (IsLockInitialized())
		{
			EnterLock();
			entered = true;
		}
		return entered;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitLock()
	{
		// Exits only when the lock object exists, so it is false when none has been created.
		bool exited = false;
		if (IsLockInitialized())
		{
			ExitLock();
			exited = true;
		}
		return exited;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool InitializeLock()
	{
		// Each call adds one reference, so every call must be matched by ReleaseLock to keep
		// lockCount balanced.
		AddLockReference();
		return IsLockInitialized();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static void ReleaseLock()
	{
		// Drops one reference and destroys the lock object once the count reaches 0.
		RemoveLockReference();
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal static unsafe int _initatexit_m()
	{
		// Stays 0 when InitializeLock reports no lock; the list fields are then left as they were.
		int result = 0;
		if (InitializeLock())
		{
			// 256 bytes give 32 slots when each function pointer takes 8 bytes. AllocHGlobal
			// throws OutOfMemoryException rather than returning zero.
			IntPtr ptr = Marshal.AllocHGlobal(256);
			__onexitbegin_m = (delegate*<void>*)EncodePointer(ptr.ToPointer());
			// With end equal to begin, the list holds no entries yet.
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32UL;
			result = 1;
		}
		return result;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe int _initatexit_app_domain()
	{
		// Unlike _initatexit_m, this returns 1 even when InitializeLock reports false.
		if (InitializeLock())
		{
			IntPtr ptr = Marshal.AllocHGlobal(256);
			__onexitbegin_app_domain = (delegate*<void>*)EncodePointer(ptr.ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32UL;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetThisModuleHandle()
	{
		// Uses the module that defines ThisModule, which is where ResolveMethodToken looks up
		// tokens.
		return typeof(ThisModule).Module.ModuleHandle;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static unsafe delegate*<void*> ResolveMethodToken(delegate*<void*> methodToken)
	{
		ModuleHandle moduleHandle = GetThisModuleHandle();
		// The pointer value is read as a metadata token. The cast through long to int keeps only
		// its low 32 bits.
		RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(long)methodToken);
		IntPtr functionPointer = methodHandle.GetFunctionPointer();
		// GetFunctionPointer returns the entry address of the resolved method, which is returned
		// as a function pointer with no arguments.
		return (delegate*<void*>)functionPointer.ToPointer();
	}
}
