/*
 * Base for the module's application services: the constructor sets PacsResource for localization
 * and this module's AutoMapper context for object mapping.
 */
using Melteria.Pacs.Localization;
using Volo.Abp;
using Volo.Abp.Application.Services;
using Volo.Abp.Settings;

namespace Melteria.Pacs;

/* Inherit your application services from this class.
 */
public abstract class PacsAppService : ApplicationService
{
    protected PacsAppService()
    {
        LocalizationResource = typeof(PacsResource);
        ObjectMapperContext = typeof(PacsApplicationModule);
    }

    protected async Task CheckReadOnlyModeAsync()
    {
        // Derived services call this guard before writing; while Pacs.ReadOnlyMode is true it
        // throws Pacs:ReadOnlyModeActive, stopping the operation.
        var isReadOnly = await SettingProvider.GetAsync<bool>("Pacs.ReadOnlyMode");
        if (isReadOnly)
        {
            throw new BusinessException("Pacs:ReadOnlyModeActive");
        }
    }
}
