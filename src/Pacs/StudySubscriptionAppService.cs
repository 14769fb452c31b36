/*
 * Manages the signed-in user's PACS subscriptions: per-study event subscriptions, kept to one per
 * user and study, and arrival subscriptions by branch and modality, of which a user may hold many,
 * addressed by id. Every lookup is scoped to CurrentUser.Id, so records belonging to other users
 * are treated as not found. Methods that write call CheckReadOnlyModeAsync before touching a
 * repository, while the two getters do not. Validation failures from the domain factories come
 * back as a failed ResultDto carrying the first error message, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.Pacs.Pacs.Subscription;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;

namespace Melteria.Pacs.Pacs
{
    [Authorize]
    public class StudySubscriptionAppService : PacsAppService, IStudySubscriptionAppService
    {
        /// <summary>
        /// One repository per subscription kind; study subscriptions are found by user and study,
        /// arrival subscriptions by their own id.
        /// </summary>
        private readonly IRepository<StudySubscription, Guid> _studySubscriptionRepository;
        private readonly IRepository<StudyArrivalSubscription, Guid> _arrivalSubscriptionRepository;

        public StudySubscriptionAppService(
            IRepository<StudySubscription, Guid> studySubscriptionRepository,
            IRepository<StudyArrivalSubscription, Guid> arrivalSubscriptionRepository)
        {
            _studySubscriptionRepository = studySubscriptionRepository;
            _arrivalSubscriptionRepository = arrivalSubscriptionRepository;
        }

        [Authorize("Pacs.study.Subscription.SubscribeToStudy")]
        public async Task<ResultDto<StudySubscriptionDto>> SubscribeToStudyAsync(SubscribeToStudyCommand command)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);

            // Relies on the class-level [Authorize] for a signed-in user; Value throws if
            // CurrentUser.Id is null.
            var userId = CurrentUser.Id!.Value;
            var existing = await _studySubscriptionRepository.FindAsync(
                x => x.UserId == userId && x.StudyId == command.StudyId, includeDetails: true).ConfigureAwait(false);

            // Acts as an upsert: a second call for the same user and study updates the events on
            // the stored record instead of inserting a duplicate pair.
            if (existing != null)
            {
                existing.UpdateEvents(command.SubscribedEvents);
                await _studySubscriptionRepository.UpdateAsync(existing).ConfigureAwait(false);
                return Result.Ok(MapToDto(existing)).ToResultDto();
            }

            var result = StudySubscription.TryCreate(
                GuidGenerator.Create(), userId, command.StudyId, command.SubscribedEvents);

            if (result.IsFailed)
            {
                // Only the first error is surfaced; any further validation messages from TryCreate
                // are dropped.
                return Result.Fail<StudySubscriptionDto>(result.Errors.First().Message).ToResultDto();
            }

            await _studySubscriptionRepository.InsertAsync(result.Value).ConfigureAwait(false);
            return Result.Ok(MapToDto(result.Value)).ToResultDto();
        }

        [Authorize("Pacs.study.Subscription.SubscribeToStudy")]
        public async Task<ResultDto> UnsubscribeFromStudyAsync(Guid studyId)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);

            var userId = CurrentUser.Id!.Value;
            var existing = await _studySubscriptionRepository.FindAsync(
                x => x.UserId == userId && x.StudyId == studyId, includeDetails: true).ConfigureAwait(false);

            // Unsubscribing when nothing exists is reported as a failure rather than treated as
            // already done.
            if (existing == null)
            {
                return Result.Fail("Subscription not found.").ToResultDto();
            }

            await _studySubscriptionRepository.DeleteAsync(existing).ConfigureAwait(false);
            return Result.Ok().ToResultDto();
        }

        [Authorize("Pacs.study.Subscription.SubscribeToStudy")]
        public async Task<StudySubscriptionDto?> GetStudySubscriptionAsync(Guid studyId)
        {
            var userId = CurrentUser.Id!.Value;
            var existing = await _studySubscriptionRepository.FindAsync(
                x => x.UserId == userId && x.StudyId == studyId, includeDetails: true).ConfigureAwait(false);

            // Absence is signalled by a null DTO, not by a failed result as in the write methods.
            return existing == null ? null : MapToDto(existing);
        }

        [Authorize("Pacs.study.Subscription.SubscribeToArrival")]
        public async Task<ResultDto<StudyArrivalSubscriptionDto>> CreateArrivalSubscriptionAsync(CreateArrivalSubscriptionCommand command)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);

            var userId = CurrentUser.Id!.Value;
            // Nothing looks for an existing arrival subscription first, so each call inserts a new
            // one, even with identical branches and modalities.
            var result = StudyArrivalSubscription.TryCreate(
                GuidGenerator.Create(), userId, command.BranchIds, command.Modalities);

            if (result.IsFailed)
            {
                return Result.Fail<StudyArrivalSubscriptionDto>(result.Errors.First().Message).ToResultDto();
            }

            await _arrivalSubscriptionRepository.InsertAsync(result.Value).ConfigureAwait(false);
            return Result.Ok(MapToArrivalDto(result.Value)).ToResultDto();
        }

        [Authorize("Pacs.study.Subscription.SubscribeToArrival")]
        public async Task<ResultDto<StudyArrivalSubscriptionDto>> UpdateArrivalSubscriptionAsync(Guid id, UpdateArrivalSubscriptionCommand command)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);

            var existing = await _arrivalSubscriptionRepository.FindAsync(id).ConfigureAwait(false);
            // A missing id and an id owned by another user produce the same "not found" result.
            if (existing == null || existing.UserId != CurrentUser.Id!.Value)
            {
                return Result.Fail<StudyArrivalSubscriptionDto>("Subscription not found.").ToResultDto();
            }

            existing.Update(command.BranchIds, command.Modalities);
            await _arrivalSubscriptionRepository.UpdateAsync(existing).ConfigureAwait(false);
            
            return Result.Ok(MapToArrivalDto(existing)).ToResultDto();
        }

        [Authorize("Pacs.study.Subscription.SubscribeToArrival")]
        public async Task<ResultDto> DeleteArrivalSubscriptionAsync(Guid id)
        {
            await CheckReadOnlyModeAsync().ConfigureAwait(false);

            var existing = await _arrivalSubscriptionRepository.FindAsync(id).ConfigureAwait(false);
            if (existing == null || existing.UserId != CurrentUser.Id!.Value)
            {
                return Result.Fail("Subscription not found.").ToResultDto();
            }

            await _arrivalSubscriptionRepository.DeleteAsync(existing).ConfigureAwait(false);
            return Result.Ok().ToResultDto();
        }

        [Authorize("Pacs.study.Subscription.SubscribeToArrival")]
        public async Task<List<StudyArrivalSubscriptionDto>> GetMyArrivalSubscriptionsAsync()
        {
            var userId = CurrentUser.Id!.Value;
            // Returns an empty list when the user has no arrival subscriptions.
            var subs = await _arrivalSubscriptionRepository.GetListAsync(x => x.UserId == userId).ConfigureAwait(false);
            
            return subs.Select(MapToArrivalDto).ToList();
        }

        private static StudySubscriptionDto MapToDto(StudySubscription entity) =>
            new()
            {
                Id = entity.Id,
                StudyId = entity.StudyId,
                SubscribedEvents = entity.SubscribedEvents
            };

        /// <summary>
        /// Branch ids and modalities are taken from the entity's list accessors rather than copied
        /// field by field.
        /// </summary>
        private static StudyArrivalSubscriptionDto MapToArrivalDto(StudyArrivalSubscription entity) =>
            new()
            {
                Id = entity.Id,
                BranchIds = entity.GetBranchIdsList(),
                Modalities = entity.GetModalitiesList()
            };
    }
}
