// Environment variables, the OCR trace and the clipboard are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
