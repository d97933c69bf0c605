/*
 * Tracks one selected list item so that a second click on an already selected item deselects it.
 * Item views forward their button presses to HandleItemMouseDown and HandleItemMouseUp. A mouse-up
 * selects a new item, and a mouse-down followed by a mouse-up on the selected item clears it and
 * returns true. Initialize hooks the main window's PreviewMouseDown so a click elsewhere drops the
 * selection, and Cleanup unhooks it. All state is static and shared application-wide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fennedor.Input
{
	/// <summary>
	/// ListView選択項目のダブルクリック処理を行うマネージャー
	/// </summary>
	public static class SelectedItemDoubleClickManager
	{
		/// <summary>
		/// Items are compared by object reference throughout, so an equal but distinct instance
		/// counts as a different item.
		/// </summary>
		private static object selectedForDoubleClick = null;
		/// <summary>
		/// Set by a mouse-down on the selected item and consumed by the next mouse-up; every
		/// mouse-up or outside click resets it.
		/// </summary>
		private static object potentialDoubleClick = null;
		/// <summary>
		/// Held weakly so this static class does not keep a closed tab alive; once the tab is gone,
		/// the next window click runs Cleanup.
		/// </summary>
		private static WeakReference<UserControl> owningTab;
		private static Func<object, bool> isOurItemChecker;
		private static bool isInitialized = false;

		/// <summary>
		/// タブレベルで初期化
		/// </summary>
		public static void Initialize( UserControl tab, Func<object, bool> isOurItem )
		{
			// 既に初期化済みの場合は一度クリーンアップ
			if( isInitialized ) {
				Cleanup();
			}


			// Without a main window no handler is attached and isInitialized stays false.
			if( Application.Current?.MainWindow == null ) {
				return;
			}

			Application.Current.MainWindow.PreviewMouseDown += OnGlobalMouseDown;

			owningTab = new WeakReference<UserControl>( tab );
			isOurItemChecker = isOurItem;
			isInitialized = true;
		}

		/// <summary>
		/// タブ切り替え時専用のメソッド
		/// 現在のタブを終了して新しいタブを開始する
		/// </summary>
		public static void SwitchToTab( UserControl newTab, Func<object, bool> isOurItem )
		{
			// 現在のタブをクリーンアップ
			Cleanup();

			// 新しいタブで初期化
			Initialize( newTab, isOurItem );
		}

		/// <summary>
		/// クリーンアップ
		/// </summary>
		public static void Cleanup()
		{
			if( Application.Current?.MainWindow != null ) {
				Application.Current.MainWindow.PreviewMouseDown -= OnGlobalMouseDown;
			}

			ClearSelection();
			owningTab = null;
			isOurItemChecker = null;
			isInitialized = false;
		}

		/// <summary>
		/// マウスダウン処理
		/// </summary>
		public static bool HandleItemMouseDown( object item )
		{
			if( item == null ) return false;

			if( selectedForDoubleClick == item ) {
				// 選択済みアイテムのマウスダウン
				potentialDoubleClick = item;
				return false; // イベントを継続させる
			}

			// 新しいアイテムのマウスダウンは無視
			potentialDoubleClick = null;
			return false;
		}

		/// <summary>
		/// マウスアップ処理
		/// </summary>
		public static bool HandleItemMouseUp( object item )
		{
			if( item == null ) return false;

			// Example: mouse-up on A selects A, mouse-down on A marks it, and the next mouse-up on
			// A clears the selection and returns true. No time limit is checked between the
			// clicks.
			if( potentialDoubleClick == item ) {
				// ダブルクリック検出 → 選択解除
				ClearSelection();
				potentialDoubleClick = null;
				return true; // ダブルクリック処理済み
			}

			// 新しいアイテムの選択
			if( selectedForDoubleClick != item ) {
				// 以前の選択を解除
				if( selectedForDoubleClick != null ) {
					SetVisualSelection( selectedForDoubleClick, false );
				}

				// 新しいアイテムを選択
				selectedForDoubleClick = item;
				SetVisualSelection( item, true );
			}

			potentialDoubleClick = null;
			return false;
		}

		/// <summary>
		/// 選択状態をクリア
		/// </summary>
		public static void ClearSelection()
		{
			if( selectedForDoubleClick != null ) {
				SetVisualSelection( selectedForDoubleClick, false );
				selectedForDoubleClick = null;
			}
		}

		/// <summary>
		/// 現在の選択状態を取得
		/// </summary>
		public static object GetSelectedItem() => selectedForDoubleClick;

		/// <summary>
		/// 指定したアイテムが選択済みかチェック
		/// </summary>
		public static bool IsItemSelected( object item ) => selectedForDoubleClick == item;

		/// <summary>
		/// アイテムが管理対象かどうかチェック
		/// </summary>
		public static bool IsItemManagedByDoubleClickSystem( object item )
		{
			return selectedForDoubleClick == item;
		}

		/// <summary>
		/// キャンセル（ESCキーなどでの処理用）
		/// </summary>
		public static void CancelSelection()
		{
			potentialDoubleClick = null;
			ClearSelection();
		}

		/// <summary>
		/// グローバルマウスダウン処理
		/// </summary>
		private static void OnGlobalMouseDown( object sender, MouseButtonEventArgs e )
		{
			// The tunneling PreviewMouseDown reaches the main window before elements inside it, so
			// for clicks there this runs ahead of the item handlers.
			if( selectedForDoubleClick == null || isOurItemChecker == null )
				return;

			// WeakReferenceからタブを取得
			if( owningTab == null || !owningTab.TryGetTarget( out var _ ) ) {
				// 無効になったタブの参照をクリア
				Cleanup();
				return;
			}

			// クリックされたアイテムを特定
			var originalSource = e.OriginalSource as FrameworkElement;
			var clickedItem = originalSource?.DataContext;

			var element = originalSource;
			// Climbs logical parents, or templated parents where there is none, until a
			// DataContext passes the checker or the chain ends. After a failed climb, clickedItem
			// holds the last DataContext visited.
			while( element != null && (clickedItem == null || !isOurItemChecker( clickedItem )) ) {
				element = (element.Parent as FrameworkElement) ?? (element.TemplatedParent as FrameworkElement);
				if( element != null ) {
					clickedItem = element.DataContext;
				}
			}

			bool clickedOurAttachment = clickedItem != null && isOurItemChecker( clickedItem );

			// 選択中のアイテム以外をクリックした場合は選択解除
			if( clickedItem != selectedForDoubleClick ) {
				potentialDoubleClick = null;
				ClearSelection();
			}
		}

		/// <summary>
		/// 視覚的選択状態を設定（リフレクション使用）
		/// </summary>
		private static void SetVisualSelection( object item, bool isSelected )
		{
			if( item == null ) return;

			try {
				// GetProperty sees only public properties. A missing, read-only or non-bool
				// property leaves the item unchanged, and reflection errors are swallowed.
				var property = item.GetType().GetProperty( "IsSelectedForDoubleClick" );
				if( property != null && property.CanWrite && property.PropertyType == typeof( bool ) ) {
					property.SetValue( item, isSelected );
				}
			}
			catch( Exception ) {
			}
		}
	}
}
