using AutoMapper;

namespace PublisherBackend.PayrollManagement;

/// <summary>
/// The published payroll messages carry the payroll as it was read back.
/// </summary>
public class PayrollMappingProfile : Profile
{
    public PayrollMappingProfile()
    {
        CreateMap<PayrollDto, PayrollCreatedDto>();
        CreateMap<PayrollDto, PayrollApprovedDto>();
    }
}
