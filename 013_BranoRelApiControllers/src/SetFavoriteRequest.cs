/*
 * Request body carrying one flag that marks or unmarks a favorite.
 */
namespace BranoRel.Api.Controllers;

public record SetFavoriteRequest(bool IsFavorite);
