using System;
using BranoRel.Domain.Entities.Inventory;

namespace BranoRel.Application.Features.Inventory.Dtos
{
    // ==========================================
    // 1. Unit Dtos
    // ==========================================
    public record UnitDto(
        Guid Id,
        string Symbol,
        string Name,
        int DecimalPlaces,
        bool IsActive
    );

    // ==========================================
    // 2. StockItemGroup Dtos
    // ==========================================
    public record StockItemGroupDto(
        Guid Id,
        string Name,
        bool IsActive,
        Guid? ParentGroupId = null,
        string? ParentGroupName = null,
        string? Code = null
    );

    // ==========================================
    // 3. StockCategory Dtos
    // ==========================================
    public record StockCategoryDto(
        Guid Id,
        string Name,
        string? Code = null,
        Guid? ParentCategoryId = null,
        string? ParentCategoryName = null,
        string? ProductType = null,
        bool IsActive = true
    );
}
