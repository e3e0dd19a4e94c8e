/*
 * Three kinds of recipe media: cover image, step image, step video.
 */
namespace JaldeNo.Models;

public enum RecipeMediaField
{
    CoverImage,
    StepImage,
    StepVideo
}
