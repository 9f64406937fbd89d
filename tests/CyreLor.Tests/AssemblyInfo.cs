// Các test dùng chung thư mục dữ liệu (AppPaths), kho chứng chỉ của máy và tiến trình thay thế: chạy tuần tự.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
