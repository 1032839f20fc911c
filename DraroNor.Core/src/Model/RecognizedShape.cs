namespace DraroNor.Core.Model
{
    /// <summary>
    /// Một nét mực đã nhận diện là hình dựng sẵn: <c>Kind</c> là tên trong thư viện hình mẫu
    /// (<c>ShapeGallery.All</c>), còn <c>Outline</c> là khung điểm theo tỷ lệ trang.
    /// </summary>
    public sealed record RecognizedShape(string Kind, Pt[] Outline);
}
