// Stands in for the unserved Vortice.MediaFoundation package: the attribute keys the callers set
// and read (GUIDs from mfapi.h, mfidl.h, mfreadwrite.h and mftransform.h).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaTypeAttributeKeys
{
    public static readonly MediaAttributeKey<Guid> MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f", "MF_MT_MAJOR_TYPE");
    public static readonly MediaAttributeKey<Guid> Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5", "MF_MT_SUBTYPE");
    public static readonly MediaAttributeKey<uint> AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f", "MF_MT_ALL_SAMPLES_INDEPENDENT");
    public static readonly MediaAttributeKey<uint> FixedSizeSamples = new("b8ebefaf-b718-4e04-b0a9-116775e3321b", "MF_MT_FIXED_SIZE_SAMPLES");
    public static readonly MediaAttributeKey<uint> SampleSize = new("dad3ab78-1990-408b-bce2-eba673dacc10", "MF_MT_SAMPLE_SIZE");
    public static readonly MediaAttributeKey<uint> AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a", "MF_MT_AUDIO_NUM_CHANNELS");
    public static readonly MediaAttributeKey<uint> AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba", "MF_MT_AUDIO_SAMPLES_PER_SECOND");
    public static readonly MediaAttributeKey<uint> AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731", "MF_MT_AUDIO_AVG_BYTES_PER_SECOND");
    public static readonly MediaAttributeKey<uint> AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d", "MF_MT_AUDIO_BLOCK_ALIGNMENT");
    public static readonly MediaAttributeKey<uint> AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669", "MF_MT_AUDIO_BITS_PER_SAMPLE");
    public static readonly MediaAttributeKey<ulong> FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d", "MF_MT_FRAME_SIZE");
    public static readonly MediaAttributeKey<ulong> FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0", "MF_MT_FRAME_RATE");
    public static readonly MediaAttributeKey<ulong> PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6", "MF_MT_PIXEL_ASPECT_RATIO");
    public static readonly MediaAttributeKey<uint> DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6", "MF_MT_DEFAULT_STRIDE");
    public static readonly MediaAttributeKey<uint> InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd", "MF_MT_INTERLACE_MODE");
    public static readonly MediaAttributeKey<uint> AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e", "MF_MT_AVG_BITRATE");
    public static readonly MediaAttributeKey<uint> Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036", "MF_MT_MPEG2_PROFILE");
    public static readonly MediaAttributeKey<uint> Mpeg2Level = new("96f66574-11c5-4015-8666-bff516436da7", "MF_MT_MPEG2_LEVEL");
    public static readonly MediaAttributeKey<byte[]> MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3", "MF_MT_MPEG_SEQUENCE_HEADER");
    public static readonly MediaAttributeKey<uint> TransferFunction = new("5fb0fce9-be5c-4935-a811-ec838f8eed93", "MF_MT_TRANSFER_FUNCTION");
    public static readonly MediaAttributeKey<uint> VideoPrimaries = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935", "MF_MT_VIDEO_PRIMARIES");
    public static readonly MediaAttributeKey<uint> YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327", "MF_MT_YUV_MATRIX");
    public static readonly MediaAttributeKey<uint> VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11", "MF_MT_VIDEO_NOMINAL_RANGE");
}

public static class SourceReaderAttributeKeys
{
    public static readonly MediaAttributeKey<ComObject> D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269", "MF_SOURCE_READER_D3D_MANAGER");
    public static readonly MediaAttributeKey<uint> EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d", "MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING");
    public static readonly MediaAttributeKey<uint> EnableAdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3", "MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING");
}

public static class SinkWriterAttributeKeys
{
    public static readonly MediaAttributeKey<ComObject> D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269", "MF_SINK_WRITER_D3D_MANAGER");
    public static readonly MediaAttributeKey<uint> DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f", "MF_SINK_WRITER_DISABLE_THROTTLING");
    public static readonly MediaAttributeKey<uint> ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0", "MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS");
    public static readonly MediaAttributeKey<uint> LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee", "MF_LOW_LATENCY");
}

public static class SampleAttributeKeys
{
    public static readonly MediaAttributeKey<uint> CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a", "MFSampleExtension_CleanPoint");
}

public static class TransformAttributeKeys
{
    public static readonly MediaAttributeKey<string> MftEnumHardwareUrlAttribute = new("2fb866ac-b078-4942-ab6c-003d05cda674", "MFT_ENUM_HARDWARE_URL_Attribute");
}

public static class PresentationDescriptionAttributeKeys
{
    public static readonly MediaAttributeKey<ulong> Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a", "MF_PD_DURATION");
}
