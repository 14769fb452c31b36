/*
 * An AutoMapper profile for the application layer that registers no mappings.
 */
using AutoMapper;

namespace Melteria.Pacs;

public class PacsApplicationAutoMapperProfile : Profile
{
  public PacsApplicationAutoMapperProfile()
  {
  }
}
