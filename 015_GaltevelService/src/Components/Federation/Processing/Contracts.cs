using System.Collections.Generic;
using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Service.Components.Federation.Processing;

/// <summary>
/// 기기 간 전송 가능한 property value 표현.
/// value는 <see cref="ValueType"/>에 맞춰 직렬화된 문자열이며, <see cref="DynamicTarget"/>은 비어 있을 수 있다.
/// </summary>
public sealed record ResourceProcessingValue(
    int Target,
    string? DynamicTarget,
    StandardValueType ValueType,
    string SerializedValue);

/// <summary>
/// extractor가 만들어낸 artifact 파일의 hash, 파일 이름, 길이.
/// </summary>
public sealed record ResourceProcessingArtifact(
    string Hash,
    string FileName,
    long Length);

/// <summary>
/// extractor 실행 한 번의 결과.
/// </summary>
public sealed record ResourceProcessingOutput(
    ResourceProcessingKind Kind,
    IReadOnlyList<string>? PlayableFiles,
    IReadOnlyList<ResourceProcessingValue>? Values,
    IReadOnlyList<ResourceProcessingArtifact>? Artifacts,
    long ProcessedCount);

/// <summary>
/// extractor 작업 중의 진행 상태. TotalCount가 비어 있을 수 있으므로 nullable.
/// </summary>
public sealed record ResourceProcessingProgress(
    string Phase,
    long ProcessedCount,
    long? TotalCount = null);

/// <summary>
/// 결과에 대한 영수증: Job, Resource Revision, 결과 hash.
/// </summary>
public sealed record ResourceProcessingReceipt(
    string JobId,
    long ResourceRevision,
    string ResultHash);

/// <summary>
/// artifact 본문 청크. <see cref="Offset"/>부터의 내용을 Base64로 담으며, 비어 있을 수 있다.
/// </summary>
public sealed record ResourceProcessingArtifactChunk(
    string JobId,
    string Token,
    ResourceProcessingArtifact Artifact,
    long Offset,
    string? Base64);
