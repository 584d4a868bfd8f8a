// Stands in for the unserved Vortice.MediaFoundation package: the attribute keys the callers set
// and read (GUIDs from mfapi.h, mfidl.h, mfreadwrite.h and mftransform.h).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaTypeAttributeKeys
{
    public static readonly MediaAttributeKey<Guid> MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly MediaAttributeKey<Guid> Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly MediaAttributeKey<uint> AllSamplesIndependent = new("c9173739-5e56-461c-b713-46fb995cb95f");
    public static readonly MediaAttributeKey<uint> FixedSizeSamples = new("b8ebefaf-b718-4e04-b0a9-116775e3321b");
    public static readonly MediaAttributeKey<uint> SampleSize = new("dad3ab78-1990-408b-bce2-eba673dacc10");
    public static readonly MediaAttributeKey<uint> AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly MediaAttributeKey<uint> AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly MediaAttributeKey<uint> AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    public static readonly MediaAttributeKey<uint> AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly MediaAttributeKey<uint> AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly MediaAttributeKey<ulong> FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly MediaAttributeKey<ulong> FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly MediaAttributeKey<ulong> PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly MediaAttributeKey<uint> DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly MediaAttributeKey<uint> InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly MediaAttributeKey<uint> AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly MediaAttributeKey<uint> Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly MediaAttributeKey<uint> Mpeg2Level = new("96f66574-11c5-4015-8666-bff516436da7");
    public static readonly MediaAttributeKey<byte[]> MpegSequenceHeader = new("3c036de7-3ad0-4c9e-9216-ee6d6ac21cb3");
    public static readonly MediaAttributeKey<uint> TransferFunction = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
    public static readonly MediaAttributeKey<uint> VideoPrimaries = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
    public static readonly MediaAttributeKey<uint> YuvMatrix = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    public static readonly MediaAttributeKey<uint> VideoNominalRange = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
}

public static class SourceReaderAttributeKeys
{
    public static readonly MediaAttributeKey<ComObject> D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    public static readonly MediaAttributeKey<uint> EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    public static readonly MediaAttributeKey<uint> EnableAdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
}

public static class SinkWriterAttributeKeys
{
    public static readonly MediaAttributeKey<ComObject> D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    public static readonly MediaAttributeKey<uint> DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
    public static readonly MediaAttributeKey<uint> ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly MediaAttributeKey<uint> LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
}

public static class SampleAttributeKeys
{
    public static readonly MediaAttributeKey<uint> CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
}

public static class TransformAttributeKeys
{
    public static readonly MediaAttributeKey<string> MftEnumHardwareUrlAttribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");
}

public static class PresentationDescriptionAttributeKeys
{
    public static readonly MediaAttributeKey<ulong> Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}
