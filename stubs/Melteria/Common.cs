// Stand-in for the maker's Melteria.Shared.Common and Melteria.Masterdata.PagedResultToSelectTwo (not served): the result DTO
// that app services answer with, and the {id, text} pairs of drop-down pickers.
using System.Text.Json.Serialization;
using FluentResults;
using Melteria.Shared.Common;
using Volo.Abp.Application.Dtos;

namespace Melteria.Shared.Common
{
    /// <summary>Success, or the failure's title and message.</summary>
    public class ResultDto
    {
        public bool IsSuccess { get; set; }
        public string? Title { get; set; }
        public string? Error { get; set; }

        public static ResultDto Ok() => new() { IsSuccess = true };
        public static ResultDto FromError(string message) => new() { Error = message };
    }

    public class ResultDto<T> : ResultDto
    {
        public T? Value { get; set; }

        public static ResultDto<T> Ok(T value) => new() { IsSuccess = true, Value = value };
        public static ResultDto<T> Success(T value) => Ok(value);
        public static new ResultDto<T> FromError(string message) => new() { Error = message };
        public static ResultDto<T> Failure(string title, string message) => new() { Title = title, Error = message };
    }

    public static class ResultDtoExtensions
    {
        private static string Message(IResultBase result) => string.Join("; ", result.Errors.Select(e => e.Message));

        public static ResultDto ToResultDto(this Result result) =>
            result.IsSuccess ? ResultDto.Ok() : ResultDto.FromError(Message(result));

        public static ResultDto<T> ToResultDto<T>(this Result<T> result) =>
            result.IsSuccess ? ResultDto<T>.Ok(result.Value) : ResultDto<T>.FromError(Message(result));
    }
}

namespace Melteria.Masterdata.PagedResultToSelectTwo
{
    /// <summary>A picker entry, serialized as select2 reads it: <c>{"id", "text"}</c>.</summary>
    public class SelectTwoDto<TKey>
    {
        public TKey id { get; set; } = default!;
        public string text { get; set; } = "";

        [JsonIgnore]
        public string Text { get => text; set => text = value; }

        public SelectTwoDto() { }
        public SelectTwoDto(TKey id) { this.id = id; }
    }

    public static class SelectTwoExtensions
    {
        /// <summary>Each item becomes its id and its Name.</summary>
        public static ResultDto<List<SelectTwoDto<TKey>>> ToSelectTwoDto<T, TKey>(this PagedResultDto<T> input) where T : IEntityDto<TKey> =>
            ResultDto<List<SelectTwoDto<TKey>>>.Ok(input.Items
                .Select(i => new SelectTwoDto<TKey>(i.Id) { Text = typeof(T).GetProperty("Name")?.GetValue(i)?.ToString() ?? "" }).ToList());

        public static ResultDto<List<SelectTwoDto<Guid>>> ToSelectTwoDto<T>(this PagedResultDto<T> input) where T : IEntityDto<Guid> =>
            input.ToSelectTwoDto<T, Guid>();
    }
}

namespace Melteria.Shared.Application
{
    public static class StringExtensions
    {
        /// <summary>The string, or the fallback when it is null or blank.</summary>
        public static string IfNullOrWhiteSpaceThen(this string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
