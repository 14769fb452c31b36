// Stand-in for ABP's Volo.Abp.Ddd.Application.Contracts (not served): the DTO base classes.
namespace Volo.Abp.Application.Dtos
{
    public interface IEntityDto<TKey> { TKey Id { get; set; } }

    public class EntityDto<TKey> : IEntityDto<TKey>
    {
        public TKey Id { get; set; } = default!;
    }

    public class CreationAuditedEntityDto<TKey> : EntityDto<TKey>
    {
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
    }

    public class FullAuditedEntityDto<TKey> : CreationAuditedEntityDto<TKey>
    {
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? DeleterId { get; set; }
        public DateTime? DeletionTime { get; set; }
    }

    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; } = [];
        public ListResultDto() { }
        public ListResultDto(IReadOnlyList<T> items) { Items = items; }
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }
        public PagedResultDto() { }
        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) { TotalCount = totalCount; }
    }

    public class PagedAndSortedResultRequestDto
    {
        public static int MaxMaxResultCount { get; set; } = 1000;
        private int _maxResultCount = 10;
        public int SkipCount { get; set; }
        public string? Sorting { get; set; }
        public int MaxResultCount
        {
            get => _maxResultCount;
            // Setting a count above MaxMaxResultCount throws here. ABP instead accepts the value
            // and reports a validation error. This stub also accepts zero or negative counts,
            // which ABP's range check rejects.
            set => _maxResultCount = value > MaxMaxResultCount ? throw new ArgumentOutOfRangeException(nameof(MaxResultCount), $"At most {MaxMaxResultCount}.") : value;
        }
    }
}
