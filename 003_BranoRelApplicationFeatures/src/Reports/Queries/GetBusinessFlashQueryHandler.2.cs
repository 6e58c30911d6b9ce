using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public partial class GetBusinessFlashQueryHandler : IRequestHandler<GetBusinessFlashQuery, BusinessFlashDto>
{
}
