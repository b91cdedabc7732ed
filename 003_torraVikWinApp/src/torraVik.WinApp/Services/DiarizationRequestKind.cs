/*
 * Eight request kinds; AfterRecording is zero and therefore the default value.
 */
namespace torraVik.WinApp.Services;

public enum DiarizationRequestKind
{
  AfterRecording,
  Manual,
  Background,
  Redo,
  Scan,
  Import,
  Repair,
  RepairAll,
}
